using System;
using System.Windows;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Recording;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// One subscribed camera row: the device plus its current RECORDING indicator and toggle
/// label.
/// </summary>
public class RecordingCameraRow
{
    public required FleetDevice Device { get; init; }
    public string Name => Device.Name;
    /// <summary>
    /// The setters are mutable so the row can be updated in place. This class does not raise change
    /// notifications itself.
    /// </summary>
    public required bool IsRecording { get; set; }
    public required string ToggleLabel { get; set; }
}

/// <summary>One clip card in the clip grid.</summary>
public class ClipCardRow
{
    public required RecordingClip Clip { get; init; }
    public required string CameraLabel { get; init; }

    /// <summary>"started - closed" time range, converted for display.</summary>
    public string TimeRangeLabel
    {
        get
        {
            // An unknown start gives an empty label. An open clip shows only its start, and a
            // closed clip shows the full start and only the end time, e.g. "5/3/2024 2:00 PM -
            // 2:15 PM".
            if (Clip.StartedAt is null) return "";
            if (Clip.ClosedAt is null) return DeviceOnline.ToLocalForDisplay(Clip.StartedAt.Value).ToString("g");
            return $"{DeviceOnline.ToLocalForDisplay(Clip.StartedAt.Value):g} - {DeviceOnline.ToLocalForDisplay(Clip.ClosedAt.Value):t}";
        }
    }

    /// <summary>How many detections are known for this clip, or 0.</summary>
    public int DetectionCount { get; set; }
    /// <summary>
    /// A zero or negative count hides the caption completely instead of showing "0".
    /// </summary>
    public Visibility DetectionCountVisibility => DetectionCount > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Caption shown for the detection count when DetectionCount > 0.</summary>
    public required string DetectionCountLabel { get; set; }
}

/// <summary>One timestamped detection as its own card: class name, confidence and
/// timestamp as display strings.</summary>
public class DetectionRowItem
{
    public required RecordingDetection Detection { get; init; }
    public string ClassName => Detection.ClassName;
    /// <summary>
    /// Confidence is read as a 0-1 fraction, so 0.873 becomes "87%".
    /// </summary>
    public string ConfidencePercentLabel => $"{Detection.Confidence * 100:F0}%";
    /// <summary>
    /// The "mm\:ss" format drops hours, so an offset of 3725 seconds (1:02:05) displays as "02:05".
    /// </summary>
    public string TimestampLabel => TimeSpan.FromSeconds(Detection.TimestampOffsetSeconds).ToString(@"mm\:ss");
}
