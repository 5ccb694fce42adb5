/*
 * Reads inventory assets page by page, using limit and offset.
 */
namespace ZaltaTro.Core.Fleet;

public interface IInventoryClient
{
    Task<IReadOnlyList<InventoryAsset>> GetAssetsAsync(int limit = 100, int offset = 0);
}
