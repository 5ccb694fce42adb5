namespace ZaltaTro.Core.Sites;

/// <summary>
/// Tone token for a site health pill. Pure enum (no WPF references)
/// consumed by both the rack-diagram site header and the NOC
/// overview strip so the per-site standing reads identically wherever
/// it appears.
/// </summary>
public enum SiteHealthPillTone
{
    /// <summary>
    /// Neutral is the tone used when health gives no signal either way.
    /// </summary>
    Success,
    Warning,
    Danger,
    Neutral,
}
