/*
 * Declares paged asset inventory queries with optional search and warranty filters, a summary,
 * per-device updates and a CSV export returned as raw bytes.
 */
namespace ZaltaTro.Core.Admin;

public interface IAssetInventoryClient
{
    Task<AssetInventoryPage> GetAssetsAsync(string? search = null, string? warrantyStatus = null, int limit = 50, int offset = 0);
    Task<AssetInventorySummary> GetSummaryAsync();
    Task<AssetUpdateResponse> UpdateAssetAsync(int deviceId, AssetUpdateRequest request);
    Task<byte[]> ExportInventoryCsvAsync();
}
