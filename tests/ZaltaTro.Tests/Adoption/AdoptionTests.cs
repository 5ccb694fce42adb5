/*
 * Drives the onboarding clients against a faked cloud that returns a canned reply per method and
 * path and records each request. The tests check claim, claim-status and adopt-wizard bodies and
 * how their replies, refusals and non-JSON errors become results. They also follow queued
 * discovery items through DeviceOnboardingQueue.ParsePendingDevices into DeviceListClient's
 * report-for-adoption batch. There, a reachability probe runs before posting: it can mark a device
 * unverified or skip it, and when nothing is left no request is sent at all. The recorded request
 * bodies are compared as exact JSON strings, so the property order and the omission of unset
 * fields are part of each contract.
 */
using System.Net;
using System.Text.Json;
using ZaltaTro.Core.Adoption;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Sync;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Adoption;

/// <summary>Claim, claim status, the adopt wizard and the report-for-adoption batch.</summary>
public class AdoptionTests
{
    [Fact]
    public async Task Claim_sends_mac_code_and_only_the_options_set_and_reads_the_new_device_and_ztp_state()
    {
        // The reply nests the new device under "device" and the provisioning state under "ztp".
        // The numeric id 42 comes back as the string "42" beside the HTTP status 200.
        var cloud = new FakeCloud().OnJson("POST", "/api/devices/claim", """{"device":{"id":42},"ztp":{"status":"queued"}}""");

        var result = await new DeviceClaimClient(cloud.Client()).ClaimAsync(new DeviceClaimRequest("00:4F:4E:00:00:01", "A1B2", SiteId: 3));

        Assert.Equal(new DeviceClaimResult(true, "42", "queued", null, 200), result);
        // Only mac_address, security_code and site_id appear, because the request's other optional
        // members were left unset and are omitted instead of sent as null.
        Assert.Equal("""{"mac_address":"00:4F:4E:00:00:01","security_code":"A1B2","site_id":3}""", cloud.Requests.Single().Body);
    }

    /// <summary>
    /// On a 409 the server's "detail" text becomes the message. A body without "detail" falls back
    /// to the fixed "Claim failed".
    /// </summary>
    [Theory]
    [InlineData("""{"detail":"Device already claimed"}""", "Device already claimed")]
    [InlineData("""{"error":"conflict"}""", "Claim failed")]
    public async Task A_refused_claim_is_a_failed_result_with_the_servers_detail_and_status(string body, string message)
    {
        var cloud = new FakeCloud().OnJson("POST", "/api/devices/claim", body, HttpStatusCode.Conflict);
        var result = await new DeviceClaimClient(cloud.Client()).ClaimAsync(new DeviceClaimRequest("00:4F:4E:00:00:01", "bad"));
        Assert.Equal(new DeviceClaimResult(false, null, null, message, 409), result);
    }

    /// <summary>
    /// Of the three MACs, 01 is claimed without an ownership flag and keeps its id 7 and name. 02
    /// carries owned_by_you false, so its id and name are blanked to null. 03 is simply unclaimed.
    /// </summary>
    [Fact]
    public async Task Claim_status_names_our_devices_and_hides_those_claimed_by_another_account()
    {
        var cloud = new FakeCloud().OnJson("POST", "/api/devices/claim-status", """
            {"results":{"00:4F:4E:00:00:01":{"claimed":true,"device_id":7,"name":"lobby"},
                        "00:4F:4E:00:00:02":{"claimed":true,"owned_by_you":false,"device_id":8,"name":"theirs"},
                        "00:4F:4E:00:00:03":{"claimed":false}}}
            """);

        var status = await new ClaimStatusClient(cloud.Client()).CheckAsync(new[] { "00:4F:4E:00:00:01", "00:4F:4E:00:00:02", "00:4F:4E:00:00:03" });

        Assert.Equal(new ClaimStatusEntry(true, "7", "lobby"), status["00:4F:4E:00:00:01"]);
        Assert.Equal(new ClaimStatusEntry(true, null, null, OwnedByYou: false), status["00:4F:4E:00:00:02"]);
        Assert.Equal(new ClaimStatusEntry(false, null, null), status["00:4F:4E:00:00:03"]);
        // The request lists the MACs under "macs" in the order they were passed.
        Assert.StartsWith("""{"macs":["00:4F:4E:00:00:01",""", cloud.Requests.Single().Body);
    }

    [Fact]
    public async Task Adopt_wizard_posts_the_site_and_set_fields_and_reports_refusals()
    {
        var cloud = new FakeCloud().OnJson("POST", "/api/devices/adopt-wizard", """{"device":{"id":9}}""");
        var result = await new AdoptWizardClient(cloud.Client()).AdoptAsync(new AdoptWizardRequest("00:4F:4E:00:00:09", 2, Ip: "10.0.0.9", ForceAdopt: true));
        Assert.Equal(new AdoptWizardResult(true, "9", null, 200), result);
        // The mac, site_id, ip and force_adopt keys appear in this order, and the fields left
        // unset in the request are absent.
        Assert.Equal("""{"mac":"00:4F:4E:00:00:09","site_id":2,"ip":"10.0.0.9","force_adopt":true}""", cloud.Requests.Single().Body);

        var refusing = new FakeCloud().OnJson("POST", "/api/devices/adopt-wizard", "{}", HttpStatusCode.Forbidden);
        var refused = await new AdoptWizardClient(refusing.Client()).AdoptAsync(new AdoptWizardRequest("00:4F:4E:00:00:09", 2));
        Assert.Equal(new AdoptWizardResult(false, null, "Adoption failed", 403), refused);
    }

    [Fact]
    public async Task Adopt_wizard_refusal_with_a_non_json_body_is_a_failed_result()
    {
        // A 502 whose body is plain text still yields a failed result with the fixed "Adoption
        // failed" message and the status, not an exception.
        var cloud = new FakeCloud().OnJson("POST", "/api/devices/adopt-wizard", "Bad Gateway", HttpStatusCode.BadGateway);
        var result = await new AdoptWizardClient(cloud.Client()).AdoptAsync(new AdoptWizardRequest("00:4F:4E:00:00:09", 2));
        Assert.Equal(new AdoptWizardResult(false, null, "Adoption failed", 502), result);
    }

    [Fact]
    public async Task Queued_discoveries_are_reported_for_adoption_after_the_reachability_preflight()
    {
        // Builds a pending discovered_device queue item whose payload holds mac, ip and a hostname
        // derived from the ip, created the given number of minutes ago.
        SyncQueueItem Discovered(string mac, string ip, int minutesAgo) => new()
        {
            ClientItemId = Guid.NewGuid(), ItemType = "discovered_device", Status = "pending",
            PayloadJson = JsonSerializer.Serialize(new { mac, ip, hostname = "host-" + ip }), CreatedAt = DateTime.UtcNow.AddMinutes(-minutesAgo),
        };
        var pending = DeviceOnboardingQueue.ParsePendingDevices(new[]
        {
            Discovered("00:4f:4e:00:00:01", "10.9.9.9", 5), Discovered("00:4F:4E:00:00:01", "127.0.0.1", 1), Discovered("00:4F:4E:00:00:02", "cam.local", 2),
        });
        var cloud = new FakeCloud().OnJson("POST", "/api/devices/adopt", """
            {"devices":[{"device_id":11,"mac":"00:4F:4E:00:00:01","device_type":"wifi_ap","pending_xadmin_approval":true},
                        {"device_id":12,"mac":"00:4F:4E:00:00:02"}],
             "skipped_details":[{"mac":"00:4F:4E:00:00:03"}]}
            """);

        // The device list tab's client: the TCP preflight on the common device ports.
        var results = await new DeviceListClient(cloud.Client()).ReportDevicesAsync(
            pending.Select(p => new ReportDeviceRequest(p.Mac, p.Ip!, p.Hostname!, null!)).ToList());

        // The posted batch asks for approval, and its devices keep the queue order: the
        // deduplicated MAC first, then the hostname entry.
        using var sent = JsonDocument.Parse(cloud.Requests.Single().Body);
        Assert.True(sent.RootElement.GetProperty("report_for_approval").GetBoolean());
        Assert.Equal(new[] { "127.0.0.1", "cam.local" }, sent.RootElement.GetProperty("devices").EnumerateArray().Select(d => d.GetProperty("ip").GetString()));
        // Server rows map in order. device_id 11 with pending_xadmin_approval gives the true flag.
        // The entry from skipped_details has no id and gets the error "unknown".
        Assert.Equal(new[]
        {
            new ReportDeviceResult(11, "00:4F:4E:00:00:01", null, "wifi_ap", null, true, null),
            // A hostname cannot be probed: the device is sent but marked unverified.
            new ReportDeviceResult(12, "00:4F:4E:00:00:02", null, null, null, false, null, ReachabilityUnverified: true),
            new ReportDeviceResult(null, "00:4F:4E:00:00:03", null, null, null, false, "unknown"),
        }, results);
    }

    /// <summary>
    /// Probe stub that answers each address from a fixed verdict table. Probing an address missing
    /// from the table throws from the dictionary lookup rather than returning a default.
    /// </summary>
    private sealed class RouteTable(Dictionary<string, ReachabilityResult> verdicts) : IDeviceReachabilityProbe
    {
        public Task<ReachabilityResult> ProbeAsync(string ip, CancellationToken cancellationToken) => Task.FromResult(verdicts[ip]);
    }

    [Fact]
    public async Task Devices_the_probe_finds_unreachable_are_skipped_and_nothing_is_posted_when_none_is_left()
    {
        var cloud = new FakeCloud();
        // The verdict's code and detail are joined as "NO_ROUTE: tcp/80 HostUnreachable" in the
        // skipped result. The hostname ap-5 is carried over, and the cloud records no request.
        var probe = new RouteTable(new() { ["10.0.0.5"] = ReachabilityResult.Unreachable("NO_ROUTE", "tcp/80 HostUnreachable") });
        var client = new DeviceListClient(cloud.Client(), null, probe);

        var results = await client.ReportDevicesAsync(new[] { new ReportDeviceRequest("00:4F:4E:00:00:05", "10.0.0.5", "ap-5", "SN5") });

        Assert.Equal(new ReportDeviceResult(null, "00:4F:4E:00:00:05", "ap-5", null, null, false, "NO_ROUTE: tcp/80 HostUnreachable"), Assert.Single(results));
        Assert.Empty(cloud.Requests);
    }
}
