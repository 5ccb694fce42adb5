using ZaltaTro.Core.WindowLayout;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// One recallable camera-wall arrangement: which cameras are playing, in what split, with an
/// optional NVR filter applied, plus an optional recorded screen-by-screen assignment.
/// </summary>
/// <param name="Name">The operator's name for this view.</param>
/// <param name="CameraIds">The cameras on the wall, in pane order (pane 0 is the primary pane).</param>
/// <param name="SplitMode">The split-mode ordinal (as <c>int</c>), kept as a raw int here so
/// Core doesn't depend on the wall's enum.</param>
/// <param name="NvrFilterId">The NVR this view also set as the active recordings filter, or
/// <see langword="null" /> if it left the filter untouched.</param>
/// <param name="ScreenAssignments">
/// Which camera each output screen was showing (one
/// <see
///     cref="VideoWallPaneRequest" />
/// per detected display) - richer than <paramref name="CameraIds" />, which only records
/// what the window was showing rather than which screen it was on.
/// <see langword="null" />
/// for a view saved before screen assignments existed.
/// </param>
public record SavedCameraView(
    string Name,
    IReadOnlyList<int> CameraIds,
    int SplitMode,
    int? NvrFilterId,
    IReadOnlyList<VideoWallPaneRequest>? ScreenAssignments = null);

/// <summary>
/// The full set of named camera-wall views persisted to disk.
/// </summary>
public record SavedCameraViewSet(IReadOnlyList<SavedCameraView> Views)
{
    /// <summary>
    /// Record equality compares Views by reference, so a set built on a different empty list does
    /// not equal this one. Test emptiness with Views.Count instead.
    /// </summary>
    public static SavedCameraViewSet Empty { get; } = new(Array.Empty<SavedCameraView>());
}
