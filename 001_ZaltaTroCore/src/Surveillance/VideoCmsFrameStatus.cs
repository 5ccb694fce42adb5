namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Per-tile diagnostic for a multi-view frame that did not render as usable video.
/// </summary>
/// <remarks>
/// Names the concrete observable fact — the NVR did not answer, the channel has no
/// picture signal, the captured frame carried no picture, there is no recording at the
/// chosen instant, or the capture tool is missing locally — instead of a generic
/// "frame unavailable" verdict the operator could not act on.
/// </remarks>
public enum VideoCmsFrameStatus
{
    /// <summary>The frame rendered real video.</summary>
    Ok,

    /// <summary>The NVR did not answer — unreachable, timed out, or the link dropped mid-capture.</summary>
    NvrUnreachable,

    /// <summary>The NVR answered but reported no picture signal for this channel.</summary>
    ChannelNoSignal,

    /// <summary>The capture completed but the recording at this instant carried no picture — distinct from the NVR failing to answer sound.</summary>
    FrameHasNoContent,

    /// <summary>The channel answered but holds no recording at the chosen instant — nothing to fill the frame.</summary>
    NoRecordingInRange,

    /// <summary>
    /// The local frame-capture tool — ffmpeg — could not be located on this machine, so
    /// no cell could capture a frame at all. A machine/setup condition affecting every
    /// tile, distinct from any one NVR or channel failing — named separately so the
    /// operator fix points at the tool, not the hardware.
    /// </summary>
    LocalToolUnavailable,
}
