/*
 * Covers FirmwareBatchUpgrader and FirmwareUpdateChecker over a FakeCloud. The batch test scripts
 * per-device answers on the upgrade route together with a job list, then checks each device's
 * outcome, the order of requests and the body sent. The theory shows that bad batch input is
 * refused before anything is sent. The update-check test shows that the checker counts catalog
 * entries and reports both a success and a failure as results and through its event, without
 * throwing.
 */
using System.Net;
using System.Text.Json;
using ZaltaTro.Core.Config;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Config;

public class FirmwareTests
{
    [Fact]
    public async Task Batch_upgrade_queues_each_device_and_stops_after_the_failure_limit()
    {
        var cloud = new FakeCloud()
            .On("POST", "/api/firmware/upgrade", (_, body) =>
            {
                var device = JsonDocument.Parse(body).RootElement.GetProperty("device_id").GetInt32();
                return device is 1 or 4
                    ? FakeCloud.Json("""{"id":0}""")
                    : FakeCloud.Json("""{"detail":"device offline"}""", HttpStatusCode.Conflict);
            })
            .OnJson("GET", "/api/firmware/jobs",
                """[{"id":5,"device_id":1,"to_version":"2.1","status":"done"},{"id":9,"device_id":1,"to_version":"2.1","status":"queued"},{"id":11,"device_id":1,"to_version":"1.0","status":"failed"}]""");
        var upgrader = new FirmwareBatchUpgrader(new FirmwareClient(cloud.Client()));

        // Trace with a limit of 2: device 1 is queued and its jobs are looked up. Device 2 fails
        // (one in a row), then device 3 fails (two in a row, the limit). Device 4 is therefore
        // Skipped without a request, even though the cloud would have accepted it.
        var results = await upgrader.UpgradeBatchAsync(
            [new(1, "2.1"), new(2, "2.1"), new(3, "2.1"), new(4, "2.1")], maxConsecutiveFailures: 2);

        Assert.Equal(
            [(1, FirmwareBatchOutcome.Queued, "queued"), (2, FirmwareBatchOutcome.Failed, null), (3, FirmwareBatchOutcome.Failed, null), (4, FirmwareBatchOutcome.Skipped, null)],
            results.Select(r => (r.DeviceId, r.Outcome, r.JobStatus)));
        Assert.Equal("device offline", results[1].Detail);
        // The upgrade body uses device_id and target_version. A job lookup follows only the
        // successful post, as the request list below shows.
        Assert.Equal("""{"device_id":1,"target_version":"2.1"}""", cloud.Requests[0].Body);
        Assert.Equal(["/api/firmware/upgrade", "/api/firmware/jobs?device_id=1", "/api/firmware/upgrade", "/api/firmware/upgrade"],
            cloud.Requests.Select(r => r.PathAndQuery));
    }

    [Theory]
    [InlineData(new[] { 1, 1 }, "2.1")]
    [InlineData(new[] { 1, 2 }, " ")]
    public async Task Batch_with_a_repeated_device_or_no_version_is_refused_before_any_request(int[] devices, string version)
    {
        var cloud = new FakeCloud();
        var upgrader = new FirmwareBatchUpgrader(new FirmwareClient(cloud.Client()));

        await Assert.ThrowsAsync<ArgumentException>(() => upgrader.UpgradeBatchAsync(devices.Select(d => new FirmwareBatchTarget(d, version)).ToList()));

        Assert.Empty(cloud.Requests);
    }

    [Fact]
    public async Task Update_check_counts_new_and_updated_catalog_files_and_reports_a_failure_as_a_result()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/firmware/sync/preview",
                """{"new":[{"remote_filename":"ap-2.2.bin","model":"AP","version":"2.2"},3],"updated":[{"remote_filename":"sw-1.9.bin"}],"remote_total":40,"local_total":38}""");
        var checker = new FirmwareUpdateChecker(new FirmwareClient(cloud.Client()));
        var reported = new List<FirmwareUpdateCheckResult>();
        // The handler is attached before either check, so both the success and the failure must
        // raise CheckCompleted.
        checker.CheckCompleted += (_, r) => reported.Add(r);

        var found = await checker.CheckOnceAsync();
        // Registering the route again makes the second check hit a 502 whose detail becomes
        // ErrorMessage. The check returns a failed result instead of throwing.
        cloud.OnJson("POST", "/api/firmware/sync/preview", """{"detail":"catalog unreachable"}""", HttpStatusCode.BadGateway);
        var failed = await checker.CheckOnceAsync();

        Assert.Equal((true, 1, 1, true), (found.Success, found.NewCount, found.UpdatedCount, found.HasUpdates));
        Assert.Equal((false, 0, "catalog unreachable"), (failed.Success, failed.NewCount, failed.ErrorMessage));
        Assert.Equal([found, failed], reported);
        // The catalog check uses the backend's defaults: no device, no version in the body.
        Assert.Equal("{}", cloud.Requests[0].Body);
    }
}
