/*
 * Runs a search query, optionally narrowed by a type string.
 */
namespace ZaltaTro.Core.Fleet;

public interface ISearchClient
{
    Task<IReadOnlyList<SearchResult>> SearchAsync(string query, string? type = null);
}
