/*
 * Exercises LiveViewClient against a FakeCloud for starting and stopping HLS and for looking up
 * WHEP sessions, and against a real loopback HTTP gateway for the WHEP offer exchange. Each test
 * builds its client through Client, so one HttpClient reaches both the fake cloud and real
 * sockets. The assertions fix the exact request paths the client must produce, including the
 * stream query each LiveStreamPolicy adds. They also fix the result records it returns for
 * success, refusal, an unusable session and an unreachable gateway.
 */
using System.Net;
using ZaltaTro.Core;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Surveillance;

public class LiveViewTests
{
    /// <summary>Cloud requests to the fake cloud, everything else (the WHEP gateway) over the network.</summary>
    private sealed class CloudThenNetwork(FakeCloud cloud) : HttpMessageHandler
    {
        private readonly HttpMessageInvoker _cloud = new(cloud);
        private readonly HttpMessageInvoker _network = new(new SocketsHttpHandler());

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            (request.RequestUri!.Host == "cloud.test" ? _cloud : _network).SendAsync(request, cancellationToken);
    }

    private static LiveViewClient Client(FakeCloud cloud)
    {
        // GetAuthenticatedPlaylistUrl appends the bearer token set here as the token query
        // parameter.
        var api = new FenvoRixApiClient(new HttpClient(new CloudThenNetwork(cloud)), "https://cloud.test");
        api.SetBearerToken("test-token");
        return new LiveViewClient(api);
    }

    [Fact]
    public async Task The_live_view_opens_the_hls_playlist_with_the_token_and_releases_the_stream()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/cameras/5/live/start", """{"success":true,"device_id":"5","hls_url":"/hls/5/index.m3u8?v=2","stream":"sub","stream_requested":"main","stream_fallback":true}""")
            .OnJson("POST", "/api/cameras/5/live/stop", "{}");
        var client = Client(cloud);

        // FullView asks for the main stream (?stream=main on the start request). The reply says
        // sub was served instead, so StreamFallback comes back true.
        var started = await client.StartAsync(5, LiveStreamPolicy.FullView);
        var playlist = client.GetAuthenticatedPlaylistUrl(started.HlsUrl);
        await client.StopAsync(5);

        Assert.Equal(new LiveViewStartResult(true, 5, "/hls/5/index.m3u8?v=2", null, "sub", "main", true), started);
        // The token is joined with & because the hls_url already carries a query (?v=2).
        Assert.Equal("https://cloud.test/hls/5/index.m3u8?v=2&token=test-token", playlist.ToString());
        // The stop request carries no stream query.
        Assert.Equal(new[] { "/api/cameras/5/live/start?stream=main", "/api/cameras/5/live/stop" }, cloud.Requests.Select(r => r.PathAndQuery));
    }

    [Fact]
    public async Task A_gateway_that_only_serves_get_is_retried_with_get_and_a_refusal_carries_its_detail()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/cameras/6/live/start", "{}", HttpStatusCode.MethodNotAllowed)
            .OnJson("GET", "/api/cameras/6/live/start", """{"success":true,"hls_url":"/hls/6.m3u8"}""")
            .OnJson("POST", "/api/cameras/7/live/start", """{"detail":"Camera offline"}""", HttpStatusCode.Conflict);
        var client = Client(cloud);

        // The POST gets 405, so the client repeats the start as a GET, and WallTile makes it ask
        // for stream=sub.
        var started = await client.StartAsync(6, LiveStreamPolicy.WallTile);
        // With no policy argument the request for camera 7 goes out with no stream query. The 409
        // body's detail becomes the exception message, next to the numeric status.
        var refused = await Assert.ThrowsAsync<LiveViewException>(() => client.StartAsync(7));

        Assert.Equal((6, "/hls/6.m3u8", false), (started.DeviceId, started.HlsUrl, started.StreamFallback));
        Assert.Equal("/api/cameras/6/live/start?stream=sub", cloud.Requests[1].PathAndQuery);
        Assert.Equal((409, "Camera offline"), (refused.StatusCode, refused.Message));
        Assert.Equal("/api/cameras/7/live/start", cloud.Requests[2].PathAndQuery);
    }

    [Fact]
    public async Task The_whep_offer_goes_to_the_gateway_with_its_own_authorization_and_the_answer_comes_back()
    {
        // Answers 201 with an SDP body only for /cam5/whep with Content-Type application/sdp, and
        // gives everything else a 409 with a JSON detail, which is how the rejected case is made.
        // The answer embeds the offer's length: "v=0\r\no=offer" is 12 characters, hence "o=answer
        // 12".
        using var gateway = new LoopbackHttp((request, body) =>
            request.Url!.AbsolutePath == "/cam5/whep" && request.ContentType == "application/sdp"
                ? new Reply(201, "v=0\r\no=answer " + body.Length, "application/sdp")
                : new Reply(409, """{"detail":"not_running"}""", "application/json"));
        var cloud = new FakeCloud().OnJson("GET", "/api/cameras/5/webrtc/whep-session",
            $$"""{"whep_url":"http://{{gateway.Address}}/cam5/whep","whep_auth_header":"Bearer gw-77","ice_servers":[{"urls":"stun:stun.test:3478"}]}""");
        var client = Client(cloud);

        // The gateway receives the session's whep_auth_header as its Authorization, not the cloud
        // bearer token. GatewayHost is the host:port taken from whep_url.
        var session = (await client.GetWhepSessionAsync(5))!;
        var answer = await client.ExchangeWhepOfferAsync(session, "v=0\r\no=offer");
        var rejected = await client.ExchangeWhepOfferAsync(session with { WhepUrl = $"http://{gateway.Address}/cam9/whep" }, "v=0");
        // A port with no listener makes the exchange report GatewayUnreachable with status 0
        // instead of throwing.
        var unreachable = await client.ExchangeWhepOfferAsync(session with { WhepUrl = $"http://127.0.0.1:{Net.FreeTcpPort()}/cam5/whep" }, "v=0");

        Assert.Equal("""[{"urls":"stun:stun.test:3478"}]""", session.IceServersJson);
        Assert.Equal(gateway.Address, session.GatewayHost);
        Assert.Equal(WhepExchangeResult.Ok(gateway.Address, "v=0\r\no=answer 12"), answer);
        Assert.Equal("Bearer gw-77", gateway.Requests[0].Authorization);
        Assert.Equal(WhepExchangeResult.Rejected(gateway.Address, 409, "not_running"), rejected);
        Assert.Equal(WhepExchangeOutcome.GatewayUnreachable, unreachable.Outcome);
        Assert.Equal(0, unreachable.StatusCode);
    }

    [Theory]
    [InlineData(HttpStatusCode.NotFound, """{"whep_url":"http://gw/whep","whep_auth_header":"Bearer x"}""")]
    [InlineData(HttpStatusCode.OK, """{"whep_url":"http://gw/whep"}""")]
    [InlineData(HttpStatusCode.OK, "not json")]
    public async Task Without_a_usable_whep_session_the_window_falls_back_to_hls(HttpStatusCode status, string body)
    {
        // Each case lacks something: a success status, a whep_auth_header, or a parseable body.
        // All three must yield null rather than an exception.
        var cloud = new FakeCloud().OnJson("GET", "/api/cameras/5/webrtc/whep-session", body, status);

        Assert.Null(await Client(cloud).GetWhepSessionAsync(5));
    }

    [Fact]
    public async Task A_relative_whep_url_is_resolved_against_the_cloud()
    {
        var cloud = new FakeCloud().On("POST", "/gw/whep/5", (_, body) => new HttpResponseMessage(HttpStatusCode.Created) { Content = new StringContent("answer:" + body) });

        var result = await Client(cloud).ExchangeWhepOfferAsync(new WhepSession("gw/whep/5", "Token abc", "[]"), "offer");

        Assert.Equal(WhepExchangeResult.Ok("gw/whep/5", "answer:offer"), result);
        Assert.Equal("Token abc", cloud.Requests[0].Authorization);
    }
}
