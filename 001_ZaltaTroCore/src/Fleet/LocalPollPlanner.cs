/*
 * Maps a device-type string to a LocalPollPlan that lists driver keys in the order to try them,
 * whether a credential is needed, its default username and password, and whether the candidate set
 * is a guess. Access-point types get the unauthenticated probe alone. A plain "camera" gets both
 * camera drivers and is marked speculative. Unrecognised types get no plan.
 */
namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Builds the candidate list for one poll from a device type.
/// </summary>
public static class LocalPollPlanner
{
    /// <summary>
    /// Shared by all three access-point arms and the "ap" arm, and exposed through
    /// UnauthenticatedProbeKey so callers can recognise the probe candidate.
    /// </summary>
    private const string ProbeKey = "probe";

    /// <summary>The unauthenticated probe's driver key.</summary>
    public static string UnauthenticatedProbeKey => ProbeKey;

    /// <summary>
    /// Returns null for null, blank or unknown types, so callers must treat null as "nothing to
    /// poll".
    /// </summary>
    public static LocalPollPlan? For(string? deviceType)
    {
        // A null type stays null through ?. and falls to the default arm; " Camera " becomes
        // "camera" and matches.
        var normalized = deviceType?.Trim().ToLowerInvariant();
        // Example: "camera" yields ["camera_xai", "camera_older"], so LocalPollExecutor tries
        // camera_xai first and falls back on an attempt failure.
        return normalized switch
        {
            "wifi_ap" or "wifi_ap_thin" or "wireless_controller"
                => new LocalPollPlan(new[] { ProbeKey }, RequiresCredential: false, "", "", IsSpeculative: false),
            "camera_xai"
                => new LocalPollPlan(
                    new[] { "camera_xai" },
                    RequiresCredential: true,
                    DefaultUsername: "admin",
                    DefaultPassword: "123456",
                    IsSpeculative: false),
            "camera_older"
                => new LocalPollPlan(
                    new[] { "camera_older" },
                    RequiresCredential: true,
                    DefaultUsername: "admin",
                    DefaultPassword: "aldatec",
                    IsSpeculative: false),
            "nvr"
                => new LocalPollPlan(new[] { "nvr" }, RequiresCredential: true, DefaultUsername: "admin", DefaultPassword: "AldaTec@88", IsSpeculative: false),
            "switch"
                => new LocalPollPlan(new[] { "switch" }, RequiresCredential: true, DefaultUsername: "admin", DefaultPassword: "admin", IsSpeculative: false),
            "cgi_switch"
                => new LocalPollPlan(new[] { "cgi_switch" }, RequiresCredential: true, DefaultUsername: "admin", DefaultPassword: "admin", IsSpeculative: false),
            "router"
                => new LocalPollPlan(new[] { "router" }, RequiresCredential: true, DefaultUsername: "admin", DefaultPassword: "admin", IsSpeculative: false),

            // A generic camera tries both camera drivers in turn.
            "camera"
                => new LocalPollPlan(new[] { "camera_xai", "camera_older" }, RequiresCredential: true, DefaultUsername: "admin", DefaultPassword: "123456", IsSpeculative: true),

            "ap"
                => new LocalPollPlan(new[] { ProbeKey }, RequiresCredential: false, DefaultUsername: "", DefaultPassword: "", IsSpeculative: false),
            _ => null
        };
    }
}
