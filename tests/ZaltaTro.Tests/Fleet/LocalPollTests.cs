using System.Net;
using System.Text;
using ZaltaTro.Core;
using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Fleet;

/// <summary>
/// The device list's "poll local status": the plan for the device type, its drivers tried in order
/// against a device on loopback, and the status push to the cloud.
/// </summary>
public class LocalPollTests
{
    private static readonly string AdminBasic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin"));

    /// <summary>A managed switch (sys_sysinfo, basic auth admin/admin) and an older camera (getuid / getinfo XML).</summary>
    private static (int, string) Device(LoopbackHttp.Request r) => r.Target switch
    {
        "/cgi/get.cgi?cmd=sys_sysinfo" when r.Headers["Authorization"] == AdminBasic => (200, """{"data":{"sysName":"core-sw"}}"""),
        "/cgi/get.cgi?cmd=sys_sysinfo" => (401, "{}"),
        "/cgi-bin/getuid?username=admin&password=123456" => (200, "<uid>u-77</uid>"),
        "/cgi-bin/getinfo?uid=u-77" => (200, """<info oem="OldCam" mac_address="00:4F:4E:00:00:07" sn="C7"/>"""),
        _ => (404, "not here"),
    };

    /// <summary>The tab's driver switch for the keys these tests reach.</summary>
    private static Func<string, CancellationToken, Task<string>> Drivers(string ip, string username, string password, HttpClient http) =>
        async (driverKey, token) => driverKey switch
        {
            "switch" or "cgi_switch" => await new SwitchCgiPollClient(http).GetSysInfoAsync(ip, username, password) is var info
                && info.TryGetProperty("data", out var data) && data.TryGetProperty("sysName", out var name) ? name.GetString() ?? "" : "",
            "camera_xai" => (await new NvrCgiPollClient(http).GetDeviceInfoAsync(ip, username, password, token)).Version ?? "",
            "camera_older" => (await new CameraOlderCgiPollClient(http).GetDeviceInfoAsync(ip, username, password, token)).Oem,
            _ => throw new InvalidOperationException("no driver " + driverKey),
        };

    /// <summary>Polls, then pushes online or offline as the tab does.</summary>
    private static async Task<(string? Detail, Exception? Failure, LocalPollCloudPushResult Push)> PollAndPushAsync(
        LocalPollPlan plan, Func<string, CancellationToken, Task<string>> drivers, DeviceListClient cloud, int deviceId)
    {
        string? detail = null;
        Exception? failure = null;
        try
        {
            detail = await LocalPollExecutor.PollAsync(plan, drivers);
        }
        catch (Exception ex) when (LocalPollExecutor.IsAttemptFailure(ex))
        {
            failure = ex;
        }
        var push = await LocalPollStatusSync.PushStatusAsync(
            () => cloud.UpdateDeviceAsync(deviceId, new DeviceUpdateRequest(Status: failure is null ? "online" : "offline")));
        return (detail, failure, push);
    }

    [Fact]
    public async Task Switch_is_polled_with_its_plan_defaults_and_online_is_pushed_to_the_cloud()
    {
        using var device = new LoopbackHttp(Device);
        using var http = new HttpClient();
        var cloud = new FakeCloud().OnJson("PATCH", "/api/devices/5", "{}");
        var plan = LocalPollPlanner.For(" Switch ")!;

        var (detail, failure, push) = await PollAndPushAsync(plan, Drivers(device.Address, plan.DefaultUsername, plan.DefaultPassword, http),
            new DeviceListClient(cloud.Client()), 5);

        Assert.Equal(("core-sw", null, LocalPollCloudPushResult.Synced), (detail, failure, push));
        Assert.Equal("""{"status":"online"}""", cloud.Requests.Single().Body);
    }

    [Fact]
    public async Task A_refused_login_pushes_offline_and_an_unreachable_cloud_defers_the_push()
    {
        using var device = new LoopbackHttp(Device);
        using var http = new HttpClient();
        var unreachableCloud = new DeviceListClient(new FenvoRixApiClient(new HttpClient(), $"http://127.0.0.1:{Net.FreeTcpPort()}"));

        var (_, failure, push) = await PollAndPushAsync(LocalPollPlanner.For("cgi_switch")!, Drivers(device.Address, "admin", "wrong", http), unreachableCloud, 5);

        Assert.Equal(HttpStatusCode.Unauthorized, Assert.IsType<HttpRequestException>(failure).StatusCode);
        Assert.Equal(LocalPollCloudPushResult.DeferredCloudUnreachable, push);
    }

    [Fact]
    public async Task A_generic_camera_falls_back_from_the_xai_driver_to_the_older_one()
    {
        using var device = new LoopbackHttp(Device);
        using var http = new HttpClient();
        var plan = LocalPollPlanner.For("camera")!;

        var detail = await LocalPollExecutor.PollAsync(plan, Drivers(device.Address, plan.DefaultUsername, plan.DefaultPassword, http));

        Assert.Equal("OldCam", detail);
        Assert.Contains(device.Requests, r => r.Target.StartsWith("/cgi-bin/magicBox.cgi"));
    }

    [Fact]
    public async Task Executor_joins_every_failure_stops_at_a_programming_error_and_needs_a_candidate()
    {
        var plan = new LocalPollPlan(new[] { "a", "b", "c" }, false, "", "", true);
        var tried = new List<string>();

        var joined = await Assert.ThrowsAsync<InvalidOperationException>(() => LocalPollExecutor.PollAsync(
            new LocalPollPlan(new[] { "a", "b" }, false, "", "", true), (key, _) => throw new HttpRequestException("down " + key)));
        Assert.Equal("a: down a; b: down b", joined.Message);

        await Assert.ThrowsAsync<ArgumentException>(() => LocalPollExecutor.PollAsync(plan, (key, _) =>
        {
            tried.Add(key);
            return key == "a" ? throw new TaskCanceledException() : throw new ArgumentException(key);
        }));
        Assert.Equal(new[] { "a", "b" }, tried);

        await Assert.ThrowsAsync<InvalidOperationException>(() => LocalPollExecutor.PollAsync(
            new LocalPollPlan(Array.Empty<string>(), false, "", "", false), (_, _) => Task.FromResult("")));
    }

    [Theory]
    [InlineData("wifi_ap_thin", "probe", false)]
    [InlineData("NVR", "nvr", true)]
    [InlineData("camera", "camera_xai,camera_older", true)]
    [InlineData("printer", null, false)]
    [InlineData(null, null, false)]
    public void Planner_picks_the_drivers_and_credential_need_per_device_type(string? type, string? drivers, bool credential)
    {
        var plan = LocalPollPlanner.For(type);
        Assert.Equal(drivers, plan is null ? null : string.Join(",", plan.DriverKeys));
        Assert.Equal(credential, plan?.RequiresCredential ?? false);
    }
}
