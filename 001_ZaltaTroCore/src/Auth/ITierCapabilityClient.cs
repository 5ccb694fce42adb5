/*
 * Fetches the capabilities of the caller's tier in one call.
 */
namespace ZaltaTro.Core.Auth;

public interface ITierCapabilityClient
{
    Task<TierCapabilities> GetMyCapabilitiesAsync();
}
