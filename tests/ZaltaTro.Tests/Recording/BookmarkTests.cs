using ZaltaTro.Core.Recording.Bookmarks;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Tests.Support;
using ZaltaTro.Tests.Surveillance;

namespace ZaltaTro.Tests.Recording;

public class BookmarkTests
{
    [Fact]
    public async Task Bookmarks_added_in_the_player_show_on_its_timeline_are_found_exported_and_deleted()
    {
        using var dir = new TempDir();
        // As the shell installs it, beside the detection events in companion.db (twice is harmless).
        var store = new BookmarkStore($"Data Source={dir["companion.db"]}");
        await store.EnsureInstalledAsync();
        // Installing a second time must be a no-op.
        await store.EnsureInstalledAsync();
        var clip = "/rec/AA-01/AA-01_20240101_100000.mp4";

        var gate = await store.AddAsync(clip, "AA:01", 30, "Gate opens", "van \"blue\", plates, noted");
        await store.AddAsync(clip, "AA:01", 95, "@00:01:35", "");
        // Offset 130 s lies past the 120 s clip, so it is counted outside instead of getting a
        // marker.
        await store.AddAsync(clip, null, 130, "after the end", "");
        await store.AddAsync("https://cdn.test/other.mp4", null, 5, "Gate elsewhere", "");

        var forClip = await store.SearchAsync(null, clip, 500);
        var timeline = BookmarkTimeline.Build(forClip, TimeSpan.FromSeconds(120));
        // Fraction is offset over clip length: 30/120 = 0.25 and 95/120 ≈ 0.79.
        Assert.Equal(new[] { 0.25, 95 / 120.0 }, timeline.Markers.Select(m => m.Fraction));
        Assert.Equal(gate, timeline.Markers[0].BookmarkId);
        Assert.Equal(1, timeline.OutsideClipCount);

        var found = await store.SearchAsync("gate", null, 500);
        // Matching ignores case, and here the later bookmark comes first.
        Assert.Equal(new[] { "Gate elsewhere", "Gate opens" }, found.Select(b => b.Label));
        Assert.Null(found[0].CameraId);
        Assert.Equal(DateTimeKind.Utc, found[0].CreatedAtUtc.Kind);
        var csv = BookmarkCsv.Build(found).Split(Environment.NewLine);
        Assert.Equal("id,created_utc,camera,clip,offset_seconds,label,note", csv[0]);
        // csv[2] is the second data row. Text fields are quoted with inner quotes doubled, and the
        // offset stays unquoted.
        Assert.EndsWith($",\"AA:01\",\"{clip}\",30,\"Gate opens\",\"van \"\"blue\"\", plates, noted\"", csv[2]);

        await store.DeleteAsync(gate);
        Assert.Equal(3, (await store.SearchAsync()).Count);
        Assert.Single(await store.SearchAsync(limit: 1));
    }

    /// <summary>
    /// Only the literal character matches; whitespace-only text matches every label.
    /// </summary>
    [Theory]
    [InlineData("%", new[] { "50%_a off" })]
    [InlineData("_", new[] { "50%_a off" })]
    [InlineData(@"c:\", new[] { @"c:\clips" })]
    [InlineData("   ", new[] { @"c:\clips", "50x-a off", "50%_a off" })]
    public async Task Search_text_matches_literally_so_wildcards_typed_by_the_operator_do_not_widen_it(string text, string[] labels)
    {
        using var dir = new TempDir();
        var store = new BookmarkStore($"Data Source={dir["b.db"]}");
        await store.EnsureInstalledAsync();
        foreach (var label in new[] { "50%_a off", "50x-a off", @"c:\clips" })
            await store.AddAsync("clip.mp4", null, 1, label, "");

        Assert.Equal(labels, (await store.SearchAsync(text)).Select(b => b.Label));
    }
}
