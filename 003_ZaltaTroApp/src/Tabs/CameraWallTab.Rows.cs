/*
 * Holds the record types behind the camera list, event sidebar, search results and NVR filter,
 * plus shared timing constants and a helper that turns time strings into short local times.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ZaltaTro.App.Tabs;

public partial class CameraWallTab : UserControl, IDisposable
{
    private static string FormatTime(string value)
    {
        // Parsable text becomes a short local time in the current culture's format. Unparsable
        // text is returned unchanged, and null, which TryParse rejects, becomes a dash.
        return DateTime.TryParse(value, out var dt)
            ? dt.ToLocalTime().ToString("t")
            : value ?? "—";
    }

    private static readonly TimeSpan HoldThreshold = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan InstantReplayRewindBy = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan SpotlightPollInterval = TimeSpan.FromSeconds(10);

    internal sealed record NvrFilterOption(int? NvrId, string Name);

    internal sealed record CameraListRow(int Id, string Name, string Status, string Nvr)
    {
        public string NoteBadgeText { get; init; } = string.Empty;
        public bool HasUrgentNote { get; init; }
        public bool HasWarningNote { get; init; }
    }

    internal sealed record EventSidebarRow(int DeviceId, string TimeText, string CameraText, string TypeText, string DetailText);

    internal sealed partial record SearchResultRow(int DeviceId, string ScoreText, string LabelsText, string TimeText, string CameraText)
    {
        public string? SnapshotPath { get; init; }
        /// <summary>
        /// Unlike the init-only members, Thumbnail has a setter, so the image can be assigned after
        /// the row is created.
        /// </summary>
        public BitmapSource? Thumbnail { get; set; }
    }
}
