/*
 * Manages tiers: listing, creating, updating by id and deleting, plus listing the available page
 * names.
 */
namespace ZaltaTro.Core.Admin;

public interface ITierClient
{
    Task<IReadOnlyList<TierSummary>> ListTiersAsync();
    Task<IReadOnlyList<string>> ListAvailablePagesAsync();
    /// <summary>
    /// Create and update both take a TierWrite and return the resulting summary.
    /// </summary>
    Task<TierSummary> CreateTierAsync(TierWrite tier);
    Task<TierSummary> UpdateTierAsync(int tierId, TierWrite tier);
    Task DeleteTierAsync(int tierId);
}
