namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Outcome of inspecting one captured photo's actual content.
/// Internal instrumentation only —
/// never shown in an operator-facing Studio surface; it exists so the
/// triple-failure question (BLANK capture vs FAILED save vs UNVIEWABLE view)
/// has a definitive answer from the pixels, not an engineer's estimate.
/// </summary>
public enum SnapshotContentVerdict
{
    /// <summary>Decoded and the content test found real detail — the capture works and the image is viewable.</summary>
    Shown,

    /// <summary>Decoded but the content test found nothing — a uniform/absent frame: the capture really was blank (camera offline, lens cover, no signal, or a decoder that returns a blank buffer rather than failing).</summary>
    NoContent,

    /// <summary>Could not even decode to a raster — a corrupt/half-written file.</summary>
    Undecodable,

    /// <summary>Not inspected (LAN snapshot decline/unavailable — no cloud-cache file exists to look at, so this inspection is moot for asset persistence).</summary>
    NotInspected,
}
