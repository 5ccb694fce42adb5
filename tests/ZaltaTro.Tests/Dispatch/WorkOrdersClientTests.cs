/*
 * Drives the work-order client against a fake cloud that records each request, checking both the
 * URLs and JSON bodies it sends and how it reads replies and errors. The shared Order reply
 * carries an attachment and a status history, so every call can be read back through the same
 * record.
 */
using System.Net;
using ZaltaTro.Core.Dispatch;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Dispatch;

public class WorkOrdersClientTests
{
    /// <summary>
    /// checkin_lat is a JSON number here but is read as the string "25.03", and changed_by_user_id
    /// 9 with no name is displayed as "User #9".
    /// </summary>
    private const string Order = """{"id":12,"device_id":4,"priority":"high","status":"in_progress","checkin_lat":25.03,"created_at":"2026-03-01T08:00:00Z","attachments":[{"id":3,"kind":"before","url":"/a/3"}],"status_history":[{"id":1,"from_status":"assigned","to_status":"in_progress","changed_by_user_id":9}]}""";

    [Fact]
    public async Task Work_order_is_listed_created_and_worked_through_checkin()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/v1/work-orders", "{\"items\":[" + Order + "],\"total\":8}")
            .OnJson("POST", "/api/v1/work-orders", Order)
            .OnJson("PATCH", "/api/v1/work-orders/12/status", Order)
            .OnJson("POST", "/api/v1/work-orders/12/checkin", Order);
        var client = new WorkOrdersClient(cloud.Client());

        // The space in the status is escaped as %20 in the query string.
        var list = await client.GetWorkOrdersAsync(new WorkOrderFilter(Status: "in progress", SiteId: 2));
        // Unset fields are left out of the body rather than sent as null, and names are
        // snake_case.
        var created = await client.CreateWorkOrderAsync(new WorkOrderCreateRequest(4, "high", LinkedAlarmId: 55));
        // A whitespace-only note is dropped, leaving only the status in the body.
        await client.UpdateStatusAsync(12, "blocked", note: " ");
        // With only a latitude given, the check-in body is an empty object.
        var checkedIn = await client.CheckinAsync(12, lat: 25.03);

        Assert.Equal("/api/v1/work-orders?status=in%20progress&site_id=2", cloud.Requests[0].PathAndQuery);
        Assert.Equal((8, "high"), (list.Total, list.Items[0].Priority));
        Assert.Equal("""{"device_id":4,"priority":"high","linked_alarm_id":55}""", cloud.Requests[1].Body);
        Assert.Equal("""{"status":"blocked"}""", cloud.Requests[2].Body);
        Assert.Equal("{}", cloud.Requests[3].Body);
        Assert.Equal(("25.03", "User #9", "before"), (checkedIn.CheckinLat, checkedIn.StatusHistory[0].ChangedByDisplay, created.Attachments[0].Kind));
    }

    [Fact]
    public async Task Attachments_are_uploaded_as_multipart_and_downloaded()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/v1/work-orders/12/attachments", """{"id":5,"kind":"after","url":"/a/5","uploaded_at":"t"}""")
            .On("GET", "/api/v1/work-orders/12/attachments/5", (_, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([1, 2, 3]) });
        var client = new WorkOrdersClient(cloud.Client());

        var attachment = await client.UploadAttachmentAsync(12, "after", [9, 9], "site.jpg");
        var bytes = await client.DownloadAttachmentAsync(12, attachment.Id);

        // The multipart body names the kind field and carries the file name as given.
        Assert.Contains("name=kind", cloud.Requests[0].Body);
        Assert.Contains("filename=site.jpg", cloud.Requests[0].Body);
        Assert.Equal((5, "after"), (attachment.Id, attachment.Kind));
        Assert.Equal([1, 2, 3], bytes);
    }

    /// <summary>
    /// A 409 surfaces the server's detail as the message; a 200 whose body is an array rather than
    /// an object still throws, keeping 200 as the code.
    /// </summary>
    [Theory]
    [InlineData(409, """{"detail":"Illegal transition"}""", 409, "Illegal transition")]
    [InlineData(200, "[]", 200, "Work order reply did not carry a work order")]
    public async Task Status_change_failures_throw_work_order_exceptions(int status, string body, int code, string message)
    {
        var cloud = new FakeCloud().OnJson("PATCH", "/api/v1/work-orders/3/status", body, (HttpStatusCode)status);

        var ex = await Assert.ThrowsAsync<WorkOrderException>(() => new WorkOrdersClient(cloud.Client()).UpdateStatusAsync(3, "completed"));

        Assert.Equal((code, message), (ex.StatusCode, ex.Message));
    }
}
