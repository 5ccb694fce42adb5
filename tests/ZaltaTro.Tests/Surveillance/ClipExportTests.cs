/*
 * Tests clip export from start to end. NvrClient searches recordings through FakeCloud,
 * ClipExportPlanner lays the requested span over those files and writes a CSV manifest, and
 * ClipVideoExporter cuts each part with a real ffmpeg from a loopback HTTP server. The calls must
 * follow this order: search, plan, one URL per planned part in plan order, then manifest and
 * export. DurationSeconds also needs ffprobe on the PATH.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Surveillance;

public class ClipExportTests
{
    private static readonly DateTime T0 = new(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// T0 has Utc kind, so the offset is zero and the result is plain Unix UTC seconds.
    /// </summary>
    private static long Unix(DateTime t) => new DateTimeOffset(t).ToUnixTimeSeconds();

    /// <summary>
    /// Runs ffprobe so that only the container's duration is printed as a bare number, then parses
    /// it with the invariant culture.
    /// </summary>
    private static double DurationSeconds(string file)
    {
        using var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{file}\"")
            { RedirectStandardOutput = true })!;
        var text = probe.StandardOutput.ReadToEnd();
        probe.WaitForExit();
        return double.Parse(text.Trim(), CultureInfo.InvariantCulture);
    }

    [Fact]
    public async Task An_export_plans_the_span_over_the_recordings_writes_the_manifest_and_cuts_each_part_with_ffmpeg()
    {
        using var dir = new TempDir();
        var source = TestFfmpeg.MakeClip(dir["nvr-a.mp4"], 3);
        // The NVR's files are served from disk by a tiny HTTP file server.
        using var server = new HttpFileServer(source);
        // Record b's Begin arrives as a quoted string, and "broken" lies at 9 s, outside the 1 to
        // 6 s window. Only a.h264 gets the file server's URL; any other file gets an empty URL.
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/nvr/7/channels/3/recordings/search", System.Text.RegularExpressions.Regex.Replace("""
                {"Response":{"Data":{"Nums":3,"RecordInfos":[
                  {"FileName":"a.h264","RecordType":1,"Begin":@0,"End":@3},
                  {"FileName":"b.h264","RecordType":1,"Begin":"@4","End":@6},
                  {"FileName":"broken","Begin":@9,"End":@9}]}}}
                """, @"@(\d)", m => Unix(T0.AddSeconds(int.Parse(m.Groups[1].Value))).ToString()))
            .On("POST", "/api/nvr/7/channels/3/recordings/url", (_, body) => FakeCloud.Json(
                JsonDocument.Parse(body).RootElement.GetProperty("FileName").GetString() == "a.h264"
                    ? """{"Response":{"Data":{"URL":"@"}}}""".Replace("@", server.Url)
                    : """{"Response":{"Data":{"URL":""}}}"""));
        var nvr = new NvrClient(cloud.Client());
        // The window runs from 1 s to 6 s: it starts inside a (0 to 3 s) and covers all of b (4 to
        // 6 s).
        DateTime begin = T0.AddSeconds(1), end = T0.AddSeconds(6);

        // As the recordings window runs it: search, plan, one URL per part, manifest, then video.
        var search = await nvr.SearchRecordingsAsync(7, 3, begin, end);
        var plan = ClipExportPlanner.Plan(search.Files, begin, end);
        var urls = new List<string?>();
        foreach (var part in plan.Parts)
            urls.Add(await nvr.GetRecordUrlAsync(7, 3, part.File.FileName, part.File.Begin, part.File.End));
        var manifest = ClipExportPlanner.BuildManifest(plan, "Lobby, door \"A\" (3)", urls, "  incident 42 ");
        var destination = Path.Combine(dir.Path, ClipExportPlanner.SuggestFileName("Lobby door/A", begin, end, "mp4"));
        var progress = new List<(int, int)>();
        // Each URL goes through PlaybackRtspUrl.Prepare with the credentials, and the raw URL is
        // kept when Prepare gives null, so a missing URL stays null.
        var result = await ClipVideoExporter.ExportAsync(plan, urls.Select(u => PlaybackRtspUrl.Prepare(u, "admin", "pw")?.Url ?? u).ToList(),
            destination, TestFfmpeg.Locator(dir), new ClipFfmpegProcessRunner(), new Progress<(int, int)>(p => progress.Add(p)));

        Assert.Equal(3, search.Nums);
        // Part a starts 1 s into its file, and b begins inside the window, so its offset is 0.
        // Covered time is 2 + 2 = 4 s, and the 3 to 4 s hole is the 1 s gap.
        Assert.Equal(new[] { TimeSpan.FromSeconds(1), TimeSpan.Zero }, plan.Parts.Select(p => p.Offset));
        Assert.Equal((TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(1)), (plan.Covered, plan.Gap));
        // The empty URL given for b comes back as null.
        Assert.Equal(new[] { server.Url, null }, urls);
        // The note is trimmed, the channel is quoted with its inner quotes doubled, lines end in
        // CRLF, and b's url column is empty.
        Assert.Equal(
            "note,incident 42\r\n" +
            "channel,file,clip_begin_utc,clip_end_utc,offset_seconds,duration_seconds,url\r\n" +
            $"\"Lobby, door \"\"A\"\" (3)\",a.h264,2024-05-01T08:00:01Z,2024-05-01T08:00:03Z,1,2,{server.Url}\r\n" +
            "\"Lobby, door \"\"A\"\" (3)\",b.h264,2024-05-01T08:00:04Z,2024-05-01T08:00:06Z,0,2,\r\n", manifest);
        // The slash and spaces become underscores, and the begin and end times are stamped as
        // yyyyMMdd-HHmmss.
        Assert.Equal("Lobby_door_A_20240501-080001_20240501-080006.mp4", Path.GetFileName(destination));
        // The part without a URL is skipped; two parts means the file carries its part number.
        Assert.Equal(new[] { Path.Combine(dir.Path, "Lobby_door_A_20240501-080001_20240501-080006_part01.mp4") }, result.WrittenFiles);
        Assert.Equal((1, 0), (result.SkippedNoUrl, result.AudioDroppedParts));
        // The cut from a is 2 s long; the range allows slack around it.
        Assert.InRange(DurationSeconds(result.WrittenFiles[0]), 1.7, 2.3);
        // Progress<T> posts its callbacks asynchronously, so the test polls until the single (1,
        // 2) report arrives.
        Assert.True(await Net.WaitUntilAsync(() => progress.Count == 1, TimeSpan.FromSeconds(2)));
        Assert.Equal((1, 2), progress[0]);
    }

    [Fact]
    public async Task A_part_ffmpeg_cannot_read_fails_the_export_and_leaves_no_file()
    {
        using var dir = new TempDir();
        // Every request gets a 404, so ffmpeg cannot read the part.
        using var server = new LoopbackHttp((_, _) => new Reply(404, "gone"));
        var plan = ClipExportPlanner.Plan([new NvrRecordingFile("a", 1, T0, T0.AddSeconds(2))], T0, T0.AddSeconds(2));
        var destination = dir["clip.mp4"];

        var ex = await Assert.ThrowsAsync<ClipVideoExportException>(() => ClipVideoExporter.ExportAsync(plan,
            [$"http://{server.Address}/a.mp4"], destination, TestFfmpeg.Locator(dir), new ClipFfmpegProcessRunner()));

        Assert.Contains("ffmpeg exited", ex.Message);
        // The message names the part as file a, offset 0 s plus 2 s.
        Assert.Contains("part 1/1 (a 0s+2s)", ex.Message);
        // Tried with audio, then muted, before giving up.
        Assert.Equal(2, server.Requests.Count);
        Assert.False(File.Exists(destination));
    }

    [Fact]
    public async Task Nothing_reaches_ffmpeg_when_no_part_has_a_url_or_the_urls_do_not_line_up()
    {
        using var dir = new TempDir();
        var plan = ClipExportPlanner.Plan([new NvrRecordingFile("a", 1, T0, T0.AddMinutes(1)), new NvrRecordingFile("b", 1, T0.AddMinutes(1), T0.AddMinutes(2))],
            T0, T0.AddMinutes(2));
        // The locator's delegate throws, which proves these checks fail before ffmpeg is ever
        // located.
        var noFfmpeg = new Core.Recording.FfmpegLocator(dir["none"], (_, _) => throw new InvalidOperationException("must not be located"));

        // When no part has a URL, the exporter throws ClipVideoExportException; one URL for two
        // parts throws ArgumentException instead.
        await Assert.ThrowsAsync<ClipVideoExportException>(() => ClipVideoExporter.ExportAsync(plan, [null, null], dir["x.mp4"], noFfmpeg, new ClipFfmpegProcessRunner()));
        await Assert.ThrowsAsync<ArgumentException>(() => ClipVideoExporter.ExportAsync(plan, ["http://a"], dir["x.mp4"], noFfmpeg, new ClipFfmpegProcessRunner()));
        // A URL that holds a double quote is refused when the arguments are built.
        Assert.Throws<ArgumentException>(() => ClipVideoExporter.BuildFfmpegArguments(plan.Parts[0], "http://a\"b", dir["x.mp4"]));
    }

    [Theory]
    // The example of the planner's own contract: 10:00-10:05 and 10:03-10:10 in 10:00-10:15.
    [InlineData(0, 5, 3, 10, 0, 15, 2, 10, 5)]
    // A file nested inside another counts once.
    [InlineData(0, 10, 2, 4, 0, 10, 2, 10, 0)]
    // Files only touching the window's edges give no part.
    [InlineData(-5, 0, 15, 20, 0, 15, 0, 0, 15)]
    public void The_plan_counts_covered_time_once_and_the_rest_as_gap(
        int aBegin, int aEnd, int bBegin, int bEnd, int from, int to, int parts, int coveredMinutes, int gapMinutes)
    {
        var t = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
        // The files are given b before a, so the expected results cannot rely on input order.
        var files = new[] { new NvrRecordingFile("b", 1, t.AddMinutes(bBegin), t.AddMinutes(bEnd)), new NvrRecordingFile("a", 1, t.AddMinutes(aBegin), t.AddMinutes(aEnd)) };

        var plan = ClipExportPlanner.Plan(files, t.AddMinutes(from), t.AddMinutes(to));

        Assert.Equal(parts, plan.Parts.Count);
        // In the first case the covered time is the union 0 to 10 min, leaving 5 min of gap; the
        // nested file adds no time; files that only touch the edges leave the whole 15 min as gap.
        Assert.Equal((TimeSpan.FromMinutes(coveredMinutes), TimeSpan.FromMinutes(gapMinutes)), (plan.Covered, plan.Gap));
        // An empty window, where begin equals end, is refused.
        Assert.Throws<ArgumentException>(() => ClipExportPlanner.Plan(files, t, t));
    }
}

/// <summary>Serves one file over HTTP on 127.0.0.1, as an NVR's download URL would.</summary>
internal sealed class HttpFileServer : IDisposable
{
    private readonly LoopbackHttp _http;

    /// <summary>
    /// The file is read once at construction, and every request, whatever its path, gets those
    /// bytes as video/mp4.
    /// </summary>
    public HttpFileServer(string file)
    {
        _http = new LoopbackHttp((_, _) => new Reply(200, "", "video/mp4", Bytes: File.ReadAllBytes(file)));
        Url = $"http://{_http.Address}/{Path.GetFileName(file)}";
    }

    public string Url { get; }

    public void Dispose() => _http.Dispose();
}
