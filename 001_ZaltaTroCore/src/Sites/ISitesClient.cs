/*
 * Single async read of the site list as a read-only list.
 */
namespace ZaltaTro.Core.Sites;

public interface ISitesClient
{
    Task<IReadOnlyList<Site>> GetSitesAsync();
}
