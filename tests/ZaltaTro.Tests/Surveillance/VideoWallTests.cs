using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.Tests.Surveillance;

public class VideoWallTests
{
    private sealed record Cam(string Name);

    [Fact]
    public void A_wall_lays_channels_out_row_by_row_swaps_on_drag_and_refreshes_the_most_overdue_tiles_within_budget()
    {
        var cams = Enumerable.Range(1, 6).Select(i => new Cam("cam" + i)).ToList();

        var wall = VideoWallLayout.Fill(5, cams, VideoWallSource.Live);
        var dragged = VideoWallLayout.Assign(wall, 0, cams[4]);
        var cleared = VideoWallLayout.Clear(dragged, 8);
        var recording = VideoWallLayout.WithSource(cleared, VideoWallSource.Recording);

        Assert.Equal((3, 3, 9), (wall.Rows, wall.Columns, wall.Cells.Count));
        Assert.Equal((1, 2, cams[5]), (wall.Cells[5].Row, wall.Cells[5].Column, wall.Cells[5].Channel));
        Assert.Null(wall.Cells[6].Channel);
        // Dropping cam5 on the first tile swaps it with cam1; the original wall is untouched.
        Assert.Equal(new[] { cams[4], cams[1], cams[2], cams[3], cams[0] }, dragged.Cells.Take(5).Select(c => c.Channel));
        Assert.Same(cams[0], wall.Cells[0].Channel);
        Assert.Equal(VideoWallSource.Recording, recording.Source);

        var now = DateTimeOffset.Parse("2024-05-01T12:00:00Z");
        var policy = VideoWallRefreshPlanner.Default;
        var tiles = new Dictionary<int, VideoWallTileFetchState>
        {
            [0] = new(0, now.AddSeconds(-3), now.AddSeconds(-3), 0),   // 2 s overdue
            [1] = new(1, now.AddSeconds(-1), now.AddSeconds(-10), 2),  // failing: waits 4 s
            [2] = new(2, now.AddSeconds(-1), now.AddSeconds(-1), 0),   // due now
            [3] = new(3, now.AddSeconds(-5), now.AddSeconds(-5), 0),   // 4 s overdue
            [6] = new(6, null, null, 0),                               // empty tile
        };
        // Tiles 4 and 5 have never fetched, so they go first; one call is already in flight.
        Assert.Equal(new[] { 4, 5, 3 }, VideoWallRefreshPlanner.Plan(wall, tiles, policy, inFlight: 1, now));
        Assert.Equal(new[] { 4, 5, 3, 0, 2 }, VideoWallRefreshPlanner.Plan(wall, tiles, policy with { MaxConcurrent = 9 }, 0, now));
        Assert.Empty(VideoWallRefreshPlanner.Plan(wall, tiles, policy, inFlight: 4, now));
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(1, 2)]
    [InlineData(3, 8)]
    [InlineData(6, 60)]
    [InlineData(10_000, 60)]
    public void A_failing_tile_backs_off_doubling_up_to_a_minute(int failures, int seconds)
    {
        Assert.Equal(TimeSpan.FromSeconds(seconds), VideoWallRefreshPlanner.BackoffFor(VideoWallRefreshPlanner.Default, failures));
    }

    [Fact]
    public void Walls_outside_the_offered_sizes_and_a_budget_of_none_are_refused()
    {
        var wall = VideoWallLayout.Fill(1, new[] { new Cam("a") }, VideoWallSource.Live);

        Assert.Equal((8, 8), VideoWallLayout.GridFor(64));
        Assert.Throws<ArgumentOutOfRangeException>(() => VideoWallLayout.GridFor(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => VideoWallLayout.GridFor(65));
        Assert.Throws<ArgumentOutOfRangeException>(() => VideoWallLayout.Assign(wall, 1, new Cam("b")));
        Assert.Throws<ArgumentOutOfRangeException>(() => VideoWallRefreshPlanner.Plan(wall, new Dictionary<int, VideoWallTileFetchState>(),
            VideoWallRefreshPlanner.Default with { MaxConcurrent = 0 }, 0, DateTimeOffset.UtcNow));
    }
}
