/*
 * Exercises the PON and fiber clients. One group runs the OLT EMS client against a loopback HTTP
 * device that mimics the EMS login, project, OLT and ONU endpoints, answering 403 to unknown or
 * unauthorized requests. The adopt client posts an OLT record to the fake cloud. The remaining
 * tests use canned cloud JSON to check how optical readings, ONU reboot and profile assignment,
 * fiber health and speed tests map loosely typed fields, fill defaults and clamp arguments. Two
 * tests set the de-DE culture to check that numbers sent as strings parse the same under it.
 */
using System.Globalization;
using System.Net;
using ZaltaTro.Core.Fiber;
using ZaltaTro.Core.Pon;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Pon;

public class PonFiberTests
{
    /// <summary>The OLT EMS's own web API on loopback: one account, one project, one OLT with one ONU.</summary>
    private static LoopbackHttpDevice StartEms() => new((request, body) =>
    {
        // A later request counts as signed in only with the login token in the authorization
        // header and the language header set to en; anything else falls through to the 403 arm.
        var authorized = request.Headers["authorization"] == "tok-1" && request.Headers["language"] == "en";
        return request.Url!.AbsolutePath switch
        {
            "/emsWebServer/mail/login" => body.Contains("\"password\":\"olt-pw\"")
                ? (200, """{"code":200,"message":"ok","data":{"token":"tok-1"}}""")
                : (200, """{"code":401,"message":"wrong password"}"""),
            "/emsWebServer/system/project/selectProjectList" when authorized => (200, """{"code":200,"rows":[{"projectId":"p-9"}]}"""),
            "/emsWebServer/device/olt/list" when authorized && request.QueryString["projectId"] == "p-9" =>
                (200, """{"code":200,"rows":[{"sysMac":"AA:BB:CC:00:00:01","sysHostName":"olt-1","ip":"10.0.5.2","state":"online","model":"X8"}]}"""),
            "/emsWebServer/onuAuthList/getOnuAuthListInfos" when authorized && request.QueryString["oltMac"] == "AA:BB:CC:00:00:01" =>
                (200, """{"code":200,"data":[{"id":4,"phaseStatus":"Working","adminStatus":"enable","authFrame":0,"authSlot":1,"authPonType":1,"authPon":2,"authOnu":4,"onuModel":"F601"}]}"""),
            _ => (403, """{"message":"forbidden"}"""),
        };
    });

    [Fact]
    public async Task Olt_ems_sign_in_lists_olts_and_onus_and_adopts_them_into_the_cloud()
    {
        using var ems = StartEms();
        var cloud = new FakeCloud().OnJson("POST", "/api/pon/fenvorix-olt-ems/adopt", """{"device":{"id":71}}""");
        var emsClient = new FenvorixOltEmsClient(new HttpClient());
        var adoptClient = new FenvorixOltEmsAdoptClient(cloud.Client());

        // The calls follow the order the EMS needs: login token, then project id, then the OLTs of
        // that project, then the ONUs of one OLT looked up by its MAC.
        var token = await emsClient.LoginAsync(ems.Address, "ops@isp.test", "olt-pw");
        var projectId = await emsClient.GetDefaultProjectIdAsync(ems.Address, token);
        var olt = Assert.Single(await emsClient.GetOltListAsync(ems.Address, token, projectId));
        var onu = Assert.Single(await emsClient.GetOnuListAsync(ems.Address, token, olt.SysMac));
        // The last argument, 3, becomes site_id in the adopt request body checked below, and the
        // EMS address becomes ems_host.
        var adopted = await adoptClient.AdoptAsync(olt, "olt_ems", ems.Address, 3);

        Assert.Equal(new FenvorixOltRecord("AA:BB:CC:00:00:01", "olt-1", "10.0.5.2", "online", "X8"), olt);
        Assert.Equal((4, 2, 4, "F601", (string?)null, olt.SysMac), (onu.Id, onu.AuthPon, onu.AuthOnu, onu.OnuModel, onu.Description, onu.OltMac));
        Assert.Equal(new FenvorixOltEmsAdoptResult(true, "71", null), adopted);
        Assert.Equal(
            $$"""{"device_type":"olt_ems","mac":"AA:BB:CC:00:00:01","name":"olt-1","model":"X8","ip":"10.0.5.2","site_id":3,"ems_host":"{{ems.Address}}"}""",
            cloud.Requests.Single().Body);
        // The OLT list query carries fixed paging of page 1 with size 100, plus an empty sysMac
        // filter.
        Assert.Contains(ems.Requests, r => r.PathAndQuery == "/emsWebServer/device/olt/list?pageNum=1&pageSize=100&sysMac=&projectId=p-9");
    }

    [Fact]
    public async Task Olt_ems_refusals_surface_as_the_ems_exception()
    {
        using var ems = StartEms();
        var client = new FenvorixOltEmsClient(new HttpClient());

        // The login failure arrives as HTTP 200 with code 401 in the body, and its message is
        // prefixed with "EMS login failed: ".
        var wrongPassword = await Assert.ThrowsAsync<FenvorixEmsLoginException>(() => client.LoginAsync(ems.Address, "ops@isp.test", "nope"));
        // The old token fails the authorization check and draws the 403 body, whose message text
        // becomes the exception message.
        var staleToken = await Assert.ThrowsAsync<FenvorixEmsLoginException>(() => client.GetOltListAsync(ems.Address, "old-token"));

        Assert.Equal("EMS login failed: wrong password", wrongPassword.Message);
        Assert.Equal("forbidden", staleToken.Message);
    }

    [Fact]
    public async Task Adoption_refused_or_without_a_device_id_is_a_failed_result()
    {
        var record = new FenvorixOltRecord("m", "olt", "10.0.5.2", "online", "X8");
        var cloud = new FakeCloud().OnJson("POST", "/api/pon/fenvorix-olt-ems/adopt", """{"detail":"already adopted"}""", HttpStatusCode.Conflict);
        var client = new FenvorixOltEmsAdoptClient(cloud.Client());

        // A 409 is returned as a failed result carrying the body's detail, not thrown.
        var refused = await client.AdoptAsync(record, "olt_ems", "ems", null);
        // The next adopt gets this answer, whose device.id is a string rather than a number, and
        // the client treats that as a missing id.
        cloud.OnJson("POST", "/api/pon/fenvorix-olt-ems/adopt", """{"device":{"id":"71"}}""");
        var noId = await client.AdoptAsync(record, "olt_ems", "ems", null);

        Assert.Equal(new FenvorixOltEmsAdoptResult(false, null, "already adopted"), refused);
        Assert.Equal(new FenvorixOltEmsAdoptResult(false, null, "Adoption response missing required field 'device.id'"), noId);
    }

    [Fact]
    public async Task Olt_pon_optics_are_read_and_an_onu_rebooted_and_saved()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/pon/pon-optical/9", """
                {"ports":[{"port":"gpon0/1","tx_power":"3.1","rx_power":-21.4,"tx_status":"normal"}],
                 "onu_rx":[{"pon_port":"gpon0/1","onu_id":"4","rx_power":-27.9,"status":"warning"},{"pon_port":"gpon0/1","onu_id":5}]}
                """)
            .OnJson("POST", "/api/pon/9/onu-reboot", """{"success":true,"message":"rebooting"}""")
            .OnJson("POST", "/api/pon/9/write-memory", "");
        var client = new PonClient(cloud.Client());

        var optical = await client.GetPonOpticalAsync(9);
        var reboot = await client.RebootOnuAsync(9, new OnuReboot("gpon0/1", 4));
        var saved = await client.WriteMemoryAsync(9);

        // tx_power sent as the string "3.1" parses to 3.1; fields absent from the JSON read as
        // null, and the last status reads as "unknown".
        Assert.Equal(new PonOpticalPort("gpon0/1", 3.1, -21.4, null, null, null, "normal", "unknown"), Assert.Single(optical.Ports));
        // onu_id arrives as the string "4" and as the number 5 alike; the second ONU has neither
        // rx_power nor status, and its status comes out "critical".
        Assert.Equal([new OnuRxPower("gpon0/1", 4, -27.9, "warning"), new OnuRxPower("gpon0/1", 5, null, "critical")], optical.OnuRx);
        Assert.Equal(new PonWriteResult(true, "rebooting"), reboot);
        Assert.True(saved.Success);
        // The reboot body uses snake_case names, with the ONU id sent as a number.
        Assert.Equal("""{"pon_port":"gpon0/1","onu_id":4}""", cloud.Requests[1].Body);
    }

    [Fact]
    public async Task Onu_gets_a_service_profile_assigned()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/devices/ZTEG1234/onu-profile", """{"onu_sn":"ZTEG1234","profile":null}""")
            .OnJson("POST", "/api/onu-profiles/6/assign", """{"status":"assigned","olt_sn":"OLT-1","pushed":true}""");
        var client = new OnuAssignmentClient(cloud.Client());

        var before = await client.GetCurrentProfileAsync("ZTEG1234");
        var assigned = await client.AssignProfileAsync(6, "ZTEG1234");

        Assert.Null(before.Profile);
        // The response lacks onu_sn and the profile id, yet the result carries the serial and the
        // 6 that were passed to the call.
        Assert.Equal(new AssignResult("assigned", "ZTEG1234", 6, "OLT-1", true), assigned);
        Assert.Equal("""{"onu_sn":"ZTEG1234"}""", cloud.Requests[1].Body);
    }

    [Fact]
    public async Task Fiber_health_lists_each_onu_and_an_error_in_a_success_body_throws()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/onu/fiber-health", """{"onus":[{"id":"3","mac":"m3","ip":"10.0.6.3","rx_power":"-26.5","diagnosis":"dirty connector"},"x"]}""");
        var client = new FiberHealthClient(cloud.Client());

        var health = await client.GetHealthAsync();
        // An error field in a 200 body makes the call throw, with 200 as the exception's status
        // code.
        cloud.OnJson("GET", "/api/onu/fiber-health", """{"error":"OLT poller not running"}""");
        var failed = await Assert.ThrowsAsync<FiberHealthException>(client.GetHealthAsync);

        Assert.Equal(new FiberHealthEntry(3, "m3", "10.0.6.3", null, -26.5, "dirty connector"), Assert.Single(health));
        Assert.Equal((200, "OLT poller not running"), (failed.StatusCode, failed.Message));
    }

    [Fact]
    public async Task Fiber_health_reads_a_string_rx_power_the_same_under_a_comma_decimal_culture()
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/onu/fiber-health", """{"onus":[{"id":3,"rx_power":"-26.5"}]}""");
        var culture = CultureInfo.CurrentCulture;
        // de-DE uses a comma as the decimal separator, so a culture-sensitive parse would not read
        // "-26.5" as -26.5.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(-26.5, Assert.Single(await new FiberHealthClient(cloud.Client()).GetHealthAsync()).RxPower);
        }
        finally
        {
            // Restores the thread's culture so that later tests on the same thread are unaffected.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task Pon_speed_test_runs_on_the_chosen_targets_and_history_limit_is_clamped()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/xadmin/speedtest/run", """{"results":[{"id":31,"target_id":2,"download_mbps":"940.5","upload_mbps":410,"device_online":null,"fallback":true}]}""")
            .OnJson("GET", "/api/xadmin/speedtest/results", """[{"target_id":2,"error":"timeout","device_online":false}]""");
        var client = new PonSpeedTestClient(cloud.Client());

        // Only the target ids and the server id are set, yet run_all_enabled is still sent as
        // false, as the body assertion shows.
        var run = Assert.Single(await client.RunAsync(new PonSpeedTestRunRequest([2, 5], ServerId: 7)));
        var history = Assert.Single(await client.GetResultsAsync(limit: 5000, targetId: 2));

        // download_mbps arrives as a string and upload_mbps as an integer, and both read as
        // doubles; a null device_online stays null.
        Assert.Equal((31, 2, 940.5, 410.0, true, (bool?)null), (run.Id, run.TargetId, run.DownloadMbps, run.UploadMbps, run.Fallback, run.DeviceOnline));
        Assert.Equal(("timeout", (bool?)false), (history.Error, history.DeviceOnline));
        Assert.Equal("""{"target_ids":[2,5],"server_id":7,"run_all_enabled":false}""", cloud.Requests[0].Body);
        // The requested limit of 5000 is sent as 500, so the client caps it.
        Assert.Equal("/api/xadmin/speedtest/results?limit=500&target_id=2", cloud.Requests[1].PathAndQuery);
    }
}
