namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Answers the device → driver question without any network access:
/// <see cref="ForModel"/> returns the driver PAIR — the driver type and the
/// protocol/firmware variant inside it — for a model name, by matching the
/// model-name tokens below, ordered most-specific first.
/// </summary>
public static class DeviceDriverMatrix
{
    /// <summary>One model's adopted driver pair.</summary>
    public readonly record struct DriverPair(string? DriverType, string? ProtocolVersion);

    // ------------------------------------------------------------------
    // The driver pair (driver_type + protocol_version) per model.
    // ------------------------------------------------------------------
    /// <summary>Case-insensitive substring rules, ordered most-specific first.
    /// The first token found inside the model name selects the pair.</summary>
    private static readonly (string Token, DriverPair Pair)[] Table =
    [
        // switch AI-L3POE / L3POE
        ("AI-L3POE", new DriverPair("sw_rest_v2", "airswitch")),
        ("L3POE",    new DriverPair("sw_rest_v2", "airswitch")),

        // switch POE-GSH / POE-XGS families
        ("POE-GSH", new DriverPair("sw_cgi_v1", "v1")),
        ("POE-XGS", new DriverPair("sw_cgi_v1", "v1")),

        // NVR
        ("ANVR", new DriverPair("nvr_sdk", null)),
        ("NVR", new DriverPair("nvr_sdk", null)),

        // cameras
        ("EYDL", new DriverPair("cam_xai", null)),
        ("BUDL", new DriverPair("cam_xai", null)),
        ("PTZB", new DriverPair("cam_xai", null)),

        // gpon / olt
        ("OLT", new DriverPair("gpon_cli", null)),

        // AP
        ("WLAN-", new DriverPair("ap_aldatec_opcode", "v1")),
        ("AX-",   new DriverPair("ap_aldatec_cgi", "v1")),
    ];

    /// <summary>The adopted driver pair for a model, or null when no rule
    /// matches.</summary>
    public static DriverPair? ForModel(string? model)
    {
        // Blank or whitespace-only names match nothing, and this guard keeps Contains from being
        // called on null.
        if (string.IsNullOrWhiteSpace(model)) return null;
        // First match wins, so a longer token must come before any token it contains: "ANVR"
        // before "NVR", "AI-L3POE" before "L3POE". A name holding tokens from two rules, such as
        // "AX-OLT", takes whichever rule comes first in the table ("OLT" here). ProtocolVersion is
        // null for families with no variant.
        foreach (var (token, pair) in Table)
            if (model.Contains(token, StringComparison.OrdinalIgnoreCase))
                return pair;
        // Unmatched models get null, not a default pair, so callers can tell a miss apart from a
        // match.
        return null;
    }
}
