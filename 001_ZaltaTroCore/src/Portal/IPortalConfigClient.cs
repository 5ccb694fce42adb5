/*
 * Async list, create, update and delete of portal configs; create returns an int.
 */
namespace ZaltaTro.Core.Portal;

public interface IPortalConfigClient
{
    Task<IReadOnlyList<PortalConfig>> GetConfigsAsync();
    Task<int> CreateAsync(PortalConfigCreate config);
    Task UpdateAsync(int id, PortalConfigUpdate update);
    Task DeleteAsync(int id);
}
