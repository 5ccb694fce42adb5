namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// A synchronized slot's own data state, orthogonal to its playback state. Extracted pure so
/// read failures, gaps, and genuine no-recordings keep three distinct operator messages.
/// </summary>
public enum SyncSlotState
{
    /// <summary>
    /// Gap and Empty stay distinct, so a gap is never reported as empty.
    /// </summary>
    Playing,
    Gap,
    Empty,
}
