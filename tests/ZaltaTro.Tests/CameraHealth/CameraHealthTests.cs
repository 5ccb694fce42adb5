/*
 * Tests CameraHealthClient's read of GET /api/cameras/health. A JSON array becomes one entry per
 * non-null element; fields of the wrong type fall back to defaults rather than failing the whole
 * list. A 200 reply that is not an array yields no cameras. An error status throws
 * CameraHealthException carrying the status and the server's detail.
 */
using System.Net;
using ZaltaTro.Core.CameraHealth;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.CameraHealth;

public class CameraHealthTests
{
    [Fact]
    public async Task The_health_tab_reads_every_camera_and_counts_the_degraded_ones()
    {
        // The third element has a string id and a string is_degraded, so it becomes a default
        // entry rather than being coerced. The null element is dropped, leaving three cameras.
        var cloud = new FakeCloud().OnJson("GET", "/api/cameras/health", """
            [{"id":1,"name":"Door","ip":"10.0.0.11","is_degraded":false,"alert_count_24h":0},
             {"id":2,"name":"Yard","ip":"10.0.0.12","is_degraded":true,"last_alert_message":"Video loss","last_alert_at":"2024-05-01T09:00:00Z","alert_count_24h":4},
             {"id":"3","is_degraded":"yes"},
             null]
            """);
        ICameraHealthClient client = new CameraHealthClient(cloud.Client());

        var cameras = await client.GetHealthAsync();

        Assert.Equal(3, cameras.Count);
        Assert.Equal(new CameraHealthEntry(2, "Yard", "10.0.0.12", true, "Video loss", "2024-05-01T09:00:00Z", 4), cameras[1]);
        Assert.Equal(new CameraHealthEntry(0, "", null, false, null, null, 0), cameras[2]);
        Assert.Equal(1, cameras.Count(c => c.IsDegraded));
        // The default token of cloud.Client() is sent as a bearer header.
        Assert.Equal("Bearer test-token", cloud.Requests[0].Authorization);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, "<html>portal</html>", null)]
    [InlineData(HttpStatusCode.OK, """{"cameras":[]}""", null)]
    [InlineData(HttpStatusCode.Forbidden, """{"detail":"Camera module not licensed"}""", "Camera module not licensed")]
    [InlineData(HttpStatusCode.BadGateway, """{"detail":"  "}""", "Failed to fetch camera health (502)")]
    public async Task An_unreadable_answer_shows_no_cameras_and_a_refusal_its_reason(HttpStatusCode status, string body, string? error)
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/cameras/health", body, status);
        var client = new CameraHealthClient(cloud.Client());

        if (error is null)
        {
            Assert.Empty(await client.GetHealthAsync());
            return;
        }
        var ex = await Assert.ThrowsAsync<CameraHealthException>(client.GetHealthAsync);
        Assert.Equal(((int)status, error), (ex.StatusCode, ex.Message));
    }
}
