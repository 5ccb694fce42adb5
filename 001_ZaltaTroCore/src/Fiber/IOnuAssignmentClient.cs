/*
 * Lists ONU service profiles, reads an ONU's current profile by serial, and assigns a profile to
 * an ONU.
 */
namespace ZaltaTro.Core.Fiber;

public interface IOnuAssignmentClient
{
    Task<IReadOnlyList<OnuServiceProfile>> GetProfilesAsync(CancellationToken ct = default);
    Task<OnuCurrentProfile> GetCurrentProfileAsync(string onuSn, CancellationToken ct = default);
    Task<AssignResult> AssignProfileAsync(int profileId, string onuSn, CancellationToken ct = default);
}
