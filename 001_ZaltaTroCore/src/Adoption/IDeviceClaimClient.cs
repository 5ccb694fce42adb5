/*
 * Sends one device claim request and returns the claim result.
 */
namespace ZaltaTro.Core.Adoption;

public interface IDeviceClaimClient
{
    Task<DeviceClaimResult> ClaimAsync(DeviceClaimRequest request);
}
