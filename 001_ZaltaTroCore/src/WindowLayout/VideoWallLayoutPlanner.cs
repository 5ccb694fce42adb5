namespace ZaltaTro.Core.WindowLayout;

/// <summary>One camera pane the user wants detached: which cameras it shows and, when the preset
/// captures one, the monitor it sat on last time.</summary>
public record VideoWallPaneRequest(
    string GroupKey,
    IReadOnlyList<int> CameraIds,
    int RequestedScreenIndex);

/// <summary>A pane assigned to an actual monitor.</summary>
public record VideoWallPanePlacement(
    string GroupKey,
    IReadOnlyList<int> CameraIds,
    int ScreenIndex,
    ScreenBounds Bounds);

/// <summary>Where every requested pane went. Anything that didn't fit one-per-monitor lands in
/// <see cref="Unplaced"/> rather than being stacked on top of another pane.</summary>
public record VideoWallPlan(
    IReadOnlyList<VideoWallPanePlacement> Placements,
    IReadOnlyList<VideoWallPaneRequest> Unplaced);

/// <summary>
/// Pure placement math for one-pane-per-monitor video walls. No UI, no HttpClient: bounds
/// in, plan out, so it's testable without spinning up a UI.
/// </summary>
public static class VideoWallLayoutPlanner
{
    /// <summary>
    /// Assign each requested pane a distinct screen index in <c>[0, availableScreens.Count)</c>.
    /// A pane's own requested index wins when it's valid and not already taken; otherwise it goes
    /// to the lowest screen nobody else is using. Panes that can't fit stay in
    /// <see cref="VideoWallPlan.Unplaced"/>.
    /// </summary>
    public static VideoWallPlan Plan(
        IReadOnlyList<VideoWallPaneRequest> requests,
        IReadOnlyList<ScreenBounds> availableScreens)
    {
        ArgumentNullException.ThrowIfNull(requests);
        ArgumentNullException.ThrowIfNull(availableScreens);

        if (availableScreens.Count == 0)
        {
            // With no screens, every request is unplaced and keeps its original order.
            return new VideoWallPlan(Array.Empty<VideoWallPanePlacement>(), requests.ToList());
        }

        var claimed = new Dictionary<int, VideoWallPaneRequest>();
        var unplaced = new List<VideoWallPaneRequest>();

        foreach (var request in requests)
        {
            ArgumentNullException.ThrowIfNull(request);
            var target = request.RequestedScreenIndex;
            // A requested index that is out of range or already claimed by an earlier request
            // falls back, so earlier requests in the list win contested screens.
            if (target < 0 || target >= availableScreens.Count || claimed.ContainsKey(target))
            {
                // Returns -1 when every screen is claimed, which the next check turns into an
                // unplaced pane.
                target = FirstUnclaimedScreen(availableScreens.Count, claimed.Keys);
            }

            if (target < 0)
            {
                unplaced.Add(request);
                continue;
            }

            claimed[target] = request;
        }

        // Placements come out sorted by screen index, not in request order. With requests for
        // screens 2 and 0, screen 0 is listed first.
        var placements = claimed
            .OrderBy(kvp => kvp.Key)
            .Select(kvp => new VideoWallPanePlacement(
                kvp.Value.GroupKey,
                kvp.Value.CameraIds,
                kvp.Key,
                availableScreens[kvp.Key]))
            .ToList();

        return new VideoWallPlan(placements, unplaced);
    }

    private static int FirstUnclaimedScreen(int screenCount, IEnumerable<int> claimed)
    {
        // The set is rebuilt on every fallback, which costs a copy of the claimed keys per
        // displaced pane.
        var taken = new HashSet<int>(claimed);
        for (var index = 0; index < screenCount; index++)
        {
            if (!taken.Contains(index))
            {
                return index;
            }
        }

        return -1;
    }
}

/// <summary>A wall's preset cycle: which saved layouts it visits and how long each stays up.</summary>
public record VideoWallRotationSchedule(
    bool Enabled,
    IReadOnlyList<string> PresetNames,
    int IntervalSeconds);

/// <summary>What the schedule wants shown right now.</summary>
public record VideoWallRotationDecision(bool Advance, int PresetIndex, string? PresetName);

/// <summary>
/// Tracks which of a wall's presets is up, and when the next change is due.
///
/// Result-based rather than owning a <see cref="System.Threading.Timer"/>: timer threads are the
/// only environment-dependent piece, so the interval behavior stays testable by handing in
/// timestamps.
/// </summary>
public sealed class VideoWallRotationScheduler
{
    private DateTimeOffset? _lastAdvancedAt;
    private int _currentIndex;

    /// <summary>
    /// Decide what should be showing at <paramref name="now"/>. <see cref="VideoWallRotationDecision.Advance"/>
    /// is true when the caller must switch layouts to match <see cref="VideoWallRotationDecision.PresetIndex"/>;
    /// false means the current preset simply isn't due to end yet. Toggling Enabled off leaves the
    /// index where it is, so re-enabling resumes instead of jumping back to the first preset.
    /// The caller owns the clock so tests can hand in their own timestamps.
    /// </summary>
    public VideoWallRotationDecision Tick(VideoWallRotationSchedule schedule, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(schedule);

        // Zero or one preset never advances, and the first-tick timestamp isn't recorded, so the
        // interval starts counting only once rotation is actually possible.
        if (!schedule.Enabled || schedule.PresetNames.Count <= 1)
        {
            return CurrentDecision(schedule, advance: false);
        }

        if (_lastAdvancedAt is not { } last)
        {
            // First tick keeps whatever is showing now: rotation starts from
            // the current preset, not by snapping to PresetNames[0].
            _lastAdvancedAt = now;
            return CurrentDecision(schedule, advance: false);
        }

        // A negative interval is treated as zero, which makes every tick after the first advance.
        var due = TimeSpan.FromSeconds(Math.Max(0, schedule.IntervalSeconds));
        if (now - last < due)
        {
            return CurrentDecision(schedule, advance: false);
        }

        // Wraps to 0 after the last preset, so with 3 presets the index runs 0, 1, 2, 0. Only one
        // step is taken per tick, so a long gap between ticks still advances just once.
        _currentIndex = (_currentIndex + 1) % schedule.PresetNames.Count;
        _lastAdvancedAt = now;
        return CurrentDecision(schedule, advance: true);
    }

    private VideoWallRotationDecision CurrentDecision(VideoWallRotationSchedule schedule, bool advance)
    {
        // An empty preset list yields index 0 and a null name, so callers must check the name
        // before looking up a layout.
        if (schedule.PresetNames.Count == 0)
        {
            return new VideoWallRotationDecision(advance, 0, null);
        }

        // The modulo keeps the index valid when the preset list shrank between ticks: index 4 with
        // 3 presets shows preset 1.
        var index = _currentIndex % schedule.PresetNames.Count;
        return new VideoWallRotationDecision(advance, index, schedule.PresetNames[index]);
    }
}
