/*
 * Checks window-layout saving and placement, and the video-wall pipeline. Screen assignments in
 * the settings become pane requests built from saved camera views, and the planner places those
 * requests on screens. A rotation scheduler then steps through presets over time. All tests share
 * a primary screen at the origin and a second screen to its right.
 */
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Core.WindowLayout;
using ZaltaTro.Tests.Support;
using ZaltaTro.Tests.Surveillance;

namespace ZaltaTro.Tests.WindowLayout;

public class WindowLayoutTests
{
    /// <summary>
    /// The primary is 1920x1080 at the origin; the second is 1280x1024 and spans x from 1920 to
    /// 3200.
    /// </summary>
    private static readonly ScreenBounds[] TwoScreens = [new(0, 0, 1920, 1080), new(1920, 0, 1280, 1024)];

    [Fact]
    public void The_main_window_placement_is_saved_and_restored_onto_a_screen_that_still_exists()
    {
        using var dir = new TempDir();
        var store = new WindowLayoutStore(dir["User/window-layout.json"]);
        // Before anything is saved, Load returns null.
        Assert.Null(store.Load());

        store.Save(new WindowLayoutSnapshot([
            new WindowPlacement("MainShellWindow", 2000, 100, 1000, 700, 1, "Maximized"),
            new WindowPlacement("LiveView", 10, 10, 640, 480, 0, "Normal")]));
        // Read back through a new store instance, so the values come from the file.
        var saved = new WindowLayoutStore(dir["User/window-layout.json"]).Load()!.Windows.Single(w => w.WindowKey == "MainShellWindow");

        // Left 2000 lies on the second screen, so Resolve returns the same instance unchanged.
        Assert.Same(saved, WindowPlacementCalculator.Resolve(saved, TwoScreens));
        // The second monitor is gone: the window comes back on the primary, size and state kept.
        Assert.Equal(saved with { Left = 40, Top = 40, ScreenIndex = 0 }, WindowPlacementCalculator.Resolve(saved, TwoScreens[..1]));
        // A window merely touching the primary's right edge is off it.
        Assert.Equal(40, WindowPlacementCalculator.Resolve(saved with { Left = 1920 }, TwoScreens[..1]).Left);

        // A corrupt file makes Load return null instead of throwing.
        File.WriteAllText(dir["User/window-layout.json"], "{ not json");
        Assert.Null(store.Load());
    }

    [Fact]
    public void Video_wall_settings_turn_saved_views_into_one_pane_per_screen()
    {
        using var dir = new TempDir();
        var views = new SavedCameraViewStore(dir["User/config.json"]);
        // Lobby gets a screen assignment that asks for screen index 1, while Yard is saved with
        // none.
        var lobby = new SavedCameraView("Lobby", [1, 2, 3, 4], 4, null,
            SavedCameraViewOperations.MergeScreenAssignment(null, new VideoWallPaneRequest("Lobby", [1, 2, 3, 4], 1)));
        views.Save(SavedCameraViewOperations.Upsert(SavedCameraViewOperations.Upsert(SavedCameraViewSet.Empty, lobby),
            new SavedCameraView("Yard", [7], 1, 9)));

        // Screen 2 names a view that does not exist and is reported as missing; screen 3's blank
        // name is dropped without being reported.
        var assignments = new[]
        {
            new ScreenCameraGroupAssignment(0, "Yard"),
            new ScreenCameraGroupAssignment(1, "Lobby"),
            new ScreenCameraGroupAssignment(2, "Deleted view"),
            new ScreenCameraGroupAssignment(3, " "),
        };
        // Requests come from the views as saved, read back from the store.
        var requests = VideoWallSettingsPlanBuilder.BuildRequests(assignments, views.Load());
        var plan = VideoWallLayoutPlanner.Plan(requests.Requests, TwoScreens);

        Assert.Equal(new[] { "Yard", "Lobby" }, requests.Requests.Select(r => r.GroupKey));
        Assert.Equal(new[] { 2 }, requests.ScreensWithMissingView);
        // Each pane is as wide as its screen: 1920 for screen 0 and 1280 for screen 1.
        Assert.Equal(new[] { (0, "Yard", 1920.0), (1, "Lobby", 1280.0) }, plan.Placements.Select(p => (p.ScreenIndex, p.GroupKey, p.Bounds.Width)));
        // Lobby's pane keeps all four cameras of its view, in order.
        Assert.Equal(new[] { 1, 2, 3, 4 }, plan.Placements[1].CameraIds);
        // Building the plan leaves the stored requested index of 1 unchanged.
        Assert.Equal(1, views.Load().Views[0].ScreenAssignments![0].RequestedScreenIndex);
    }

    [Fact]
    public void Panes_that_find_their_screen_taken_move_to_a_free_one_or_stay_unplaced()
    {
        // a and b both ask for screen 1; c asks for screen 7, which does not exist.
        var requests = new[]
        {
            new VideoWallPaneRequest("a", [1], 1),
            new VideoWallPaneRequest("b", [2], 1),
            new VideoWallPaneRequest("c", [3], 7),
        };

        var plan = VideoWallLayoutPlanner.Plan(requests, TwoScreens);

        // a keeps screen 1 and b moves to the free screen 0; placements are listed with screen 0
        // first.
        Assert.Equal(new[] { ("b", 0), ("a", 1) }, plan.Placements.Select(p => (p.GroupKey, p.ScreenIndex)));
        Assert.Equal("c", Assert.Single(plan.Unplaced).GroupKey);
        // With no screens, every request is unplaced, in input order.
        Assert.Equal(requests, VideoWallLayoutPlanner.Plan(requests, []).Unplaced);
    }

    [Fact]
    public void The_wall_rotation_starts_from_what_is_shown_and_advances_one_preset_per_due_tick()
    {
        var rotation = new VideoWallRotationScheduler();
        // Enabled, three presets, 30-second interval.
        var schedule = new VideoWallRotationSchedule(true, ["Lobby", "Yard", "Gate"], 30);
        var t = DateTimeOffset.Parse("2024-05-01T12:00:00Z");

        // Tick 0 shows Lobby without advancing; 29 is not yet due; 30 advances to Yard; 600
        // advances a single step to Gate even though many intervals have passed; 601 is not due;
        // 630 is due and wraps back to Lobby.
        var decisions = new[] { 0, 29, 30, 600, 601, 630 }.Select(s => rotation.Tick(schedule, t.AddSeconds(s))).ToList();
        var paused = rotation.Tick(schedule with { Enabled = false }, t.AddSeconds(5000));

        Assert.Equal(new[] { false, false, true, true, false, true }, decisions.Select(d => d.Advance));
        Assert.Equal(new[] { "Lobby", "Lobby", "Yard", "Gate", "Gate", "Lobby" }, decisions.Select(d => d.PresetName));
        // A disabled schedule does not advance and reports index 0 with the first preset.
        Assert.Equal(new VideoWallRotationDecision(false, 0, "Lobby"), paused);
    }
}
