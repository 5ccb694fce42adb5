/*
 * Checks the vendor clients against a fake cloud. The portal client keeps the bearer token from
 * its own login and throws on a summary call before login. A login reply without an access token
 * throws with the HTTP status. The admin client lists applications, approves one with a password
 * body, and escapes the vendor id in the devices path.
 */
using ZaltaTro.Core.Vendor;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Vendor;

public class VendorClientsTests
{
    [Fact]
    public async Task Vendor_portal_logs_in_on_its_own_client_and_reads_the_summary()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/vendor/login", """{"access_token":"vt","token_type":"bearer","vendor_id":"V1"}""")
            .OnJson("GET", "/api/vendor/summary", """{"vendor_id":"V1","total_devices":3,"slots_left":7}""");
        // The base URL ends with a slash here and has none in the next test, so both forms are
        // covered.
        var client = new VendorPortalClient("https://vendor.test/", new HttpClient(cloud));

        // Before login the summary call throws without sending anything, since the login is the
        // first recorded request.
        await Assert.ThrowsAsync<InvalidOperationException>(client.GetSummaryAsync);
        var login = await client.LoginAsync("v@x", "pw");
        var summary = await client.GetSummaryAsync();

        // The login itself goes out with no Authorization header; later calls carry the token from
        // its reply.
        Assert.Equal(("V1", null), (login.VendorId, cloud.Requests[0].Authorization));
        Assert.Equal("Bearer vt", cloud.Requests[1].Authorization);
        Assert.Equal((3, 7), (summary.TotalDevices, summary.SlotsLeft));
    }

    [Fact]
    public async Task Vendor_login_without_a_token_fails()
    {
        var cloud = new FakeCloud().OnJson("POST", "/api/vendor/login", """{"token_type":"bearer"}""");

        var ex = await Assert.ThrowsAsync<VendorPortalException>(() => new VendorPortalClient("https://vendor.test", new HttpClient(cloud)).LoginAsync("v@x", "pw"));

        // The status is 200: the call fails because of the body, not the HTTP status.
        Assert.Equal(200, ex.StatusCode);
    }

    [Fact]
    public async Task Vendor_admin_lists_applications_and_approves_with_a_password()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/vendor/admin/applications", """[{"id":5,"company_name":"Cam Co","status":"pending"}]""")
            .OnJson("POST", "/api/vendor/admin/approve/5", "{}")
            .OnJson("GET", "/api/vendor/admin/devices/V%201", """{"devices":[{"mac_address":"AA","status":"active"}]}""");
        var client = new VendorAdminClient(cloud.Client());

        var application = Assert.Single(await client.GetApplicationsAsync());
        await client.ApproveApplicationAsync(application.Id, "secret");
        var device = Assert.Single(await client.GetDevicesAsync("V 1"));

        Assert.Equal("Cam Co", application.CompanyName);
        // The approval password is sent as a JSON body with a single password field.
        Assert.Equal("""{"password":"secret"}""", cloud.Requests[1].Body);
        Assert.Equal(("AA", "active"), (device.MacAddress, device.Status));
    }
}
