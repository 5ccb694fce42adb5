using System.Windows;
using ZaltaTro.Core.WindowLayout;

namespace ZaltaTro.App.WindowLayout;

/// <summary>
/// Owns the current video-wall topology: leaves existing panes alone when their camera
/// group is unchanged, replaces a screen when its group changes, and closes a screen
/// when its group clears. Pure topology - window construction goes through the injected factory.
/// </summary>
public sealed class VideoWallController
{
    private readonly Func<VideoWallPanePlacement, Window> _windowFactory;
    private readonly Action<Window> _closeWindow;
    private readonly Dictionary<int, ActivePane> _activePanes = new();

    /// <summary>
    /// The close action is injectable so topology can be exercised without real windows; by default
    /// it calls Window.Close.
    /// </summary>
    public VideoWallController(Func<VideoWallPanePlacement, Window> windowFactory, Action<Window>? closeWindow = null)
    {
        _windowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory));
        _closeWindow = closeWindow ?? (w => w.Close());
    }

    /// <summary>Active screen → group mapping after the most recent <see cref="Push"/>.</summary>
    public IReadOnlyDictionary<int, string> ActivePaneGroupsByScreen =>
        _activePanes.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.GroupKey);

    /// <summary>
    /// Plans against a logical-pixel snapshot of the current screens, then applies the
    /// diff: panes whose group key matches their positional placement are left alone;
    /// mismatching or missing panes are recreated/created.
    /// </summary>
    public VideoWallPlan Push(IReadOnlyList<VideoWallPaneRequest> requests)
    {
        // Screens are snapshotted fresh on every push, so a monitor change is picked up by the
        // next Push call.
        var criteria = WindowLayoutController.CurrentScreens();
        var plan = VideoWallLayoutPlanner.Plan(requests, criteria);

        foreach (var placement in plan.Placements)
        {
            // Panes are keyed by screen index. A pane with the same group key, compared ordinally,
            // is kept untouched even if its bounds have changed.
            if (_activePanes.TryGetValue(placement.ScreenIndex, out var existing))
            {
                if (string.Equals(existing.GroupKey, placement.GroupKey, StringComparison.Ordinal))
                    continue;

                // The old window is closed before its replacement is created, so each screen has
                // at most one pane.
                _closeWindow(existing.Window);
                _activePanes.Remove(placement.ScreenIndex);
            }

            var created = _windowFactory(placement);
            // Bounds are set before Show so the window opens directly at its screen position.
            ApplyBorderlessFullScreenBounds(created, placement.Bounds);
            created.Show();
            _activePanes[placement.ScreenIndex] = new ActivePane(placement.GroupKey, created);
        }

        // Screens that received no placement in this plan have their pane closed.
        var placedScreens = plan.Placements.Select(p => p.ScreenIndex).ToHashSet();
        foreach (var screenIndex in _activePanes.Keys.Where(k => !placedScreens.Contains(k)).ToList())
            ClearScreen(screenIndex);

        return plan;
    }

    /// <summary>Closes the pane at <paramref name="screenIndex"/> if any.</summary>
    public void ClearScreen(int screenIndex)
    {
        if (_activePanes.TryGetValue(screenIndex, out var pane))
        {
            _closeWindow(pane.Window);
            _activePanes.Remove(screenIndex);
        }
    }

    /// <summary>Closes every active pane.</summary>
    public void ClearAll()
    {
        // Closes every pane first and empties the map afterwards; removing entries inside the loop
        // would break the enumeration.
        foreach (var pane in _activePanes.Values)
            _closeWindow(pane.Window);
        _activePanes.Clear();
    }

    private static void ApplyBorderlessFullScreenBounds(Window window, ScreenBounds bounds)
    {
        window.WindowStyle = WindowStyle.None;
        window.ResizeMode = ResizeMode.NoResize;
        // Normal state is needed for Left, Top, Width and Height to take effect; a maximized
        // window would ignore them.
        window.WindowState = WindowState.Normal;
        window.Left = bounds.Left;
        window.Top = bounds.Top;
        window.Width = bounds.Width;
        window.Height = bounds.Height;
    }

    private sealed record ActivePane(string GroupKey, Window Window);
}
