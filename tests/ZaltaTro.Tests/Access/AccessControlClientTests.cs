/*
 * Runs AccessControlClient against a FakeCloud. The FakeCloud gives a set reply for each
 * registered method and path and records the requests it gets, read back through Requests. Each
 * test can then assert both what the client parsed and the exact JSON it sent, and a refusal from
 * the server must reach the caller as an exception.
 */
using System.Net;
using ZaltaTro.Core.Access;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Access;

public class AccessControlClientTests
{
    [Fact]
    public async Task Door_is_created_in_the_servers_field_names_listed_and_opened()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/access/doors", """{"id":8,"status":"created"}""")
            .OnJson("GET", "/api/access/doors", """[{"id":8,"name":"Main","relay_port":"1","is_active":true,"open_too_long_minutes":5}]""")
            .OnJson("POST", "/api/access/door/8/open", """{"status":"opened","door_id":8,"door_name":"Main","mqtt":{"topic":"relay/1"}}""");
        var client = new AccessControlClient(cloud.Client());

        var created = await client.CreateDoorAsync(new DoorCreate("Main", DeviceId: 3));
        var door = Assert.Single(await client.GetDoorsAsync());
        var opened = await client.OpenDoorAsync(8);

        // The exact string fixes the snake_case names and the field order. It also shows that
        // DoorCreate fills in relay port "1" and 5 minutes when only a name and a device id are
        // given, and that the unset SiteId and CameraDeviceId are written as null rather than left
        // out.
        Assert.Equal("""{"name":"Main","device_id":3,"relay_port":"1","site_id":null,"open_too_long_minutes":5,"camera_device_id":null}""", cloud.Requests[0].Body);
        Assert.Equal((8, "Main", 5), (created.Id, door.Name, door.OpenTooLongMinutes));
        Assert.Equal(("opened", "relay/1"), (opened.Status, opened.Mqtt!.Value.GetProperty("topic").GetString()));
    }

    [Fact]
    public async Task Person_badge_goes_out_as_badge_uid_and_a_refusal_throws()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/access/persons", """{"id":2,"status":"created"}""")
            .OnJson("POST", "/api/access/door/9/close", """{"detail":"no such door"}""", HttpStatusCode.NotFound);
        var client = new AccessControlClient(cloud.Client());

        await client.CreatePersonAsync(new PersonCreate("Ann", BadgeUid: "04AB"));

        Assert.Contains("\"badge_uid\":\"04AB\"", cloud.Requests[0].Body);
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => client.CloseDoorAsync(9));
        // The 404 from the close route must come out as an HttpRequestException that still holds
        // the status, not as a parsed result.
        Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
    }
}
