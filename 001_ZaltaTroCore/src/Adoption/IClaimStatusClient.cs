/*
 * Checks claim status for a list of MAC strings, returning entries keyed by string.
 */
namespace ZaltaTro.Core.Adoption;

public interface IClaimStatusClient
{
    Task<IReadOnlyDictionary<string, ClaimStatusEntry>> CheckAsync(IReadOnlyList<string> macs);
}
