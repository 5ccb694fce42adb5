using System.Text.Json;

namespace ZaltaTro.Core.Adoption;

/// <summary>One trust conflict, as stored by <see cref="AutoAdoptTrustConflictFileStore"/>.
/// <see cref="Reason"/> says why the device could not be adopted; <see cref="SyncAgentInstanceId"/> is
/// which install wrote the entry.</summary>
public sealed record TrustConflictRecord(
    Guid Id,
    string Sn,
    string Mac,
    string Ip,
    string Model,
    string DeviceType,
    int SiteId,
    TrustConflictReason Reason,
    DateTime CreatedAtUtc,
    string SyncAgentInstanceId);

/// <summary>Builds the intent payload for a confirmed adoption retry; the <c>force</c> field is always set.</summary>
public static class AutoAdoptTrustConflict
{
    /// <summary>
    /// force is hard-coded to true. model and sn take their property names from the parameters, so
    /// renaming either parameter changes the JSON keys.
    /// </summary>
    public static string BuildConfirmedAdoptionIntentPayloadJson(
        string sn, string mac, string ip, string model, string deviceType, int siteId) =>
        JsonSerializer.Serialize(new
        {
            intent_mac = mac,
            intent_site_id = siteId,
            intent_static_ip = ip,
            model,
            sn,
            type = deviceType,
            force = true,
        });
}
