/*
 * Declares one cancellable fetch returning a list of prefix strings.
 */
namespace ZaltaTro.Core.Discovery;

public interface IAldaTecOuiSource
{
    Task<IReadOnlyList<string>> FetchPrefixesAsync(CancellationToken cancellationToken = default);
}
