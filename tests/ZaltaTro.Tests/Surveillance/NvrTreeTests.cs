using System.Net;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Surveillance;

public class NvrTreeTests
{
    /// <summary>
    /// The string entry is not an object and is skipped. NVR 8's missing fields come back as null.
    /// </summary>
    private const string NvrList = """
        [{"id":7,"name":"Lobby NVR","sn":"SN7","status":"online","cloud_port":34567,"device_code":"XM7","has_auth_key":true,"driver_type":"xmeye"},
         {"id":8,"name":"Yard NVR","sn":"SN8","status":"offline","has_auth_key":false},
         "not an nvr"]
        """;

    /// <summary>The Video Center's refresh: NVR list first, then each NVR's channels; an NVR whose channels fail keeps its cached ones.</summary>
    private static async Task<(CachedNvrTree Tree, int Failed)> RefreshAsync(INvrClient client, IDeviceTreeCache cache)
    {
        var nvrs = await client.GetNvrListAsync();
        // The list is saved before channels are fetched, and the cache is read before any
        // SaveChannels in this pass. So the fallback uses the previous session's channels.
        cache.SaveNvrList(nvrs);
        var cached = cache.LoadTree()!.ChannelsByNvrId;
        var channelsByNvr = new Dictionary<int, IReadOnlyList<FleetDevice>>();
        var failed = 0;
        foreach (var nvr in nvrs)
        {
            try
            {
                var channels = await client.GetChildCamerasAsync(nvr.Id);
                cache.SaveChannels(nvr.Id, channels);
                channelsByNvr[nvr.Id] = channels;
            }
            catch (NvrException)
            {
                // Only NvrException falls back. An NVR with no cached channels gets an empty list.
                failed++;
                channelsByNvr[nvr.Id] = cached.TryGetValue(nvr.Id, out var kept) ? kept : [];
            }
        }
        return (new CachedNvrTree(nvrs, channelsByNvr, DateTime.UtcNow), failed);
    }

    [Fact]
    public async Task The_nvr_tree_comes_from_the_cloud_is_cached_and_an_nvr_that_fails_keeps_its_cached_channels()
    {
        using var dir = new TempDir();
        var cache = new SqliteDeviceTreeCache(dir["companion.db"]);
        // An empty database has no tree.
        Assert.Null(cache.LoadTree());
        // An earlier session saw one camera on the yard NVR.
        cache.SaveNvrList([new NvrDevice(8, "Yard NVR", "SN8", null, null, null, false, null)]);
        cache.SaveChannels(8, [new FleetDevice(201, "Gate", "00:11:22:00:02:01", "10.0.0.21", "online", "IPC", "camera")]);
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/nvr", NvrList)
            .OnJson("GET", "/api/devices/7/children", """
                [{"id":101,"name":"Door","mac":"00:11:22:00:01:01","ip":"10.0.0.11","status":"online","rtsp_url":"rtsp://10.0.0.7:554/ch3","nvr_channel_number":3},
                 {"id":102,"name":"Parking CH5","mac":"00:11:22:00:01:02","status":"offline"},
                 {"id":103,"mac":"00:11:22:00:01:03","status":"online"}]
                """)
            .OnJson("GET", "/api/devices/8/children", """{"detail":"NVR 8 is not reachable"}""", HttpStatusCode.BadGateway);

        var (tree, failed) = await RefreshAsync(new NvrClient(cloud.Client()), cache);

        Assert.Equal(1, failed);
        Assert.Equal(new[] { 7, 8 }, tree.Nvrs.Select(n => n.Id));
        Assert.Equal(new NvrDevice(7, "Lobby NVR", "SN7", "online", 34567, "XM7", true, "xmeye"), tree.Nvrs[0]);
        var lobby = tree.ChannelsByNvrId[7];
        Assert.Equal("rtsp://10.0.0.7:554/ch3", lobby[0].RtspUrl);
        // These cover a channel with a number, one without a number whose name holds CH5, and one
        // with neither name nor number.
        Assert.Equal(new[] { "CH3 Door", "CH5 Parking CH5", "CH3" },
            lobby.Select((c, i) => NvrChannelLabel.For(i, c.Name, c.NvrChannelNumber)));
        Assert.Equal("Gate", Assert.Single(tree.ChannelsByNvrId[8]).Name);

        // The next start shows the saved tree before the cloud answers.
        var reopened = new SqliteDeviceTreeCache(dir["companion.db"]).LoadTree()!;
        Assert.Equal(tree.Nvrs, reopened.Nvrs);
        Assert.Equal(new[] { 101, 102, 103 }, reopened.ChannelsByNvrId[7].Select(c => c.Id));
        Assert.Equal("00:11:22:00:02:01", reopened.ChannelsByNvrId[8][0].Mac);
        // Every cloud request carries the bearer token.
        Assert.All(cloud.Requests, r => Assert.Equal("Bearer test-token", r.Authorization));
    }

    /// <summary>
    /// A detail list is joined with "; ", a detail object gives its message, and a non-JSON body
    /// gives a generic text with the status.
    /// </summary>
    [Theory]
    [InlineData("""{"detail":[{"msg":"nvr_id invalid"},{"msg":"denied"}]}""", 422, "nvr_id invalid; denied")]
    [InlineData("""{"detail":{"message":"Forbidden for this site"}}""", 403, "Forbidden for this site")]
    [InlineData("<html>oops</html>", 500, "Failed to fetch NVR list (500)")]
    public async Task A_refused_nvr_list_carries_the_platforms_reason(string body, int status, string message)
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/nvr", body, (HttpStatusCode)status);

        var ex = await Assert.ThrowsAsync<NvrException>(() => new NvrClient(cloud.Client()).GetNvrListAsync());

        Assert.Equal((status, message), (ex.StatusCode, ex.Message));
    }

    [Theory]
    [InlineData("<html>login</html>")]
    [InlineData("""{"channels":[]}""")]
    public async Task A_channel_list_that_is_not_an_array_is_a_format_failure_not_an_empty_nvr(string body)
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/nvr", body).OnJson("GET", "/api/devices/7/children", body);
        var client = new NvrClient(cloud.Client());

        // The same non-array body reads as an empty NVR list, but as a format failure for
        // channels.
        Assert.Empty(await client.GetNvrListAsync());
        var ex = await Assert.ThrowsAsync<NvrResponseFormatException>(() => client.GetChildCamerasAsync(7));
        Assert.Equal(200, ex.StatusCode);
    }
}
