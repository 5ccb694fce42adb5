using ZaltaTro.Core.WindowLayout;

namespace ZaltaTro.App.WindowLayout;

/// <summary>
/// Borderless, no-resize borderless-fullscreen host for one wall pane.
/// Bounds and topology are owned by <see cref="VideoWallController"/>; this class
/// only renders its placement as text.
/// </summary>
public partial class VideoWallPaneWindow : System.Windows.Window
{
    public VideoWallPaneWindow(VideoWallPanePlacement placement)
    {
        InitializeComponent();
        // InitializeComponent runs first, so a null placement throws only after the XAML has
        // loaded.
        ArgumentNullException.ThrowIfNull(placement);

        Title = placement.GroupKey;
        GroupKeyText.Text = placement.GroupKey;
        // An empty camera list shows a placeholder instead of a blank line. Ids are joined with
        // three spaces, for example "Camera #1   Camera #2".
        CameraIdsText.Text = placement.CameraIds.Count == 0
            ? "(no cameras)"
            : string.Join("   ", placement.CameraIds.Select(id => $"Camera #{id}"));
    }
}
