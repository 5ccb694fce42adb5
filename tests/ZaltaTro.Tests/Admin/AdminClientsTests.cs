/*
 * Checks the admin-side cloud clients against a FakeCloud that answers registered method-and-path
 * pairs with set replies and records each request in Requests. Each test registers replies, builds
 * one or more clients on the same cloud.Client(), calls them, and then asserts the parsed objects
 * together with the path, query or JSON body that went out. Many replies carry ids as strings,
 * null or non-object array items, or missing fields, so the asserts fix how leniently each client
 * reads server JSON. The closing theory fixes how an error body becomes an exception message.
 */
using System.Net;
using System.Text;
using ZaltaTro.Core.Admin;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Admin;

public class AdminClientsTests
{
    [Fact]
    public async Task Tenant_tier_and_shares_are_read_from_the_cloud()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/tiers/me", """{"tier":"pro","permissions":{"pages":["dashboard"],"canShare":true,"canAdmin":"true"}}""")
            .OnJson("GET", "/api/devices/7/shares", """[{"id":1,"device_id":7,"shared_with_email":"b@x","permission":"view"},null]""");
        var client = new TenantAdminClient(cloud.Client());

        var tier = await client.GetMyTierAsync();
        var shares = await client.GetDeviceSharesAsync(7);

        // canAdmin arrives as the string "true" and still reads as false, so only a JSON true sets
        // it. The null entry in the shares array is dropped, which is why Assert.Single finds one
        // share.
        Assert.Equal(("pro", true, false), (tier.Tier, tier.CanShare, tier.CanAdmin));
        Assert.Equal(["dashboard"], tier.Pages);
        Assert.Equal("b@x", Assert.Single(shares).SharedWithEmail);
    }

    [Fact]
    public async Task Rbac_lists_users_and_sends_a_role_change()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/rbac/users", """{"users":[{"id":"42","email":"a@x","is_active":true},{"id":3,"role":"admin"}]}""")
            .OnJson("PUT", "/api/rbac/users/42/role", "{}");
        var client = new RbacClient(cloud.Client());

        var users = await client.ListScopedUsersAsync();
        await client.UpdateUserRoleAsync(42, "operator");

        // The string id "42" is read as 42. The first user has no role and gets "viewer", and the
        // second has no is_active and gets false.
        Assert.Equal([(42, "viewer", true), (3, "admin", false)], users.Select(u => (u.Id, u.Role, u.IsActive)));
        Assert.Equal("""{"role":"operator"}""", cloud.Requests[^1].Body);
    }

    [Fact]
    public async Task Tiers_resellers_and_distributors_list()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/tiers", """{"tiers":[{"id":1,"name":"Basic"},5]}""")
            .OnJson("GET", "/api/resellers", """{"resellers":[{"id":2,"company_name":"Acme","device_count":4}]}""")
            .OnJson("GET", "/api/distributors", """{"distributors":[{"id":9,"company_name":"Dist"}]}""");
        var api = cloud.Client();

        var tiers = await new TierClient(api).ListTiersAsync();
        var resellers = await new ResellerClient(api).ListResellersAsync();
        var distributors = await new DistributorClient(api).ListDistributorsAsync();

        // The bare 5 in the tiers array is skipped instead of failing the whole list.
        Assert.Equal("Basic", Assert.Single(tiers).Name);
        Assert.Equal(("Acme", 4), (resellers[0].CompanyName, resellers[0].DeviceCount));
        Assert.Equal(9, Assert.Single(distributors).Id);
    }

    [Fact]
    public async Task Profile_is_read_and_a_password_change_sent()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/auth/me", """{"id":5,"email":"me@x","role":"admin","has_totp":true}""")
            .OnJson("POST", "/api/auth/change-password", "{}");
        var client = new ProfileClient(cloud.Client());

        var profile = await client.GetProfileAsync();
        await client.ChangePasswordAsync("old", "new");

        // has_google is absent from the reply and reads as false.
        Assert.Equal((5, "me@x", true, false), (profile.Id, profile.Email, profile.HasTotp, profile.HasGoogle));
        Assert.Contains("\"new", cloud.Requests[^1].Body);
    }

    [Fact]
    public async Task Audit_log_page_carries_filters_in_the_query()
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/audit",
            """{"items":[{"id":"3","user_email":"a@x","action":"device.commission","created_at":"2026-01-02T03:04:05Z"}],"total":1,"limit":50,"offset":0}""");

        var page = await new AuditLogClient(cloud.Client()).GetAuditLogsAsync(action: "device.commission", offset: 50);

        // Only the filters passed appear, in this order, and no limit is added. The asset query
        // below, by contrast, carries limit=50 and offset=0 even when only search is given.
        Assert.Equal("/api/audit?action=device.commission&offset=50", cloud.Requests[0].PathAndQuery);
        var entry = Assert.Single(page.Items);
        // The id "3" arrives as a string and is read as 3, and FriendlyAction must differ from the
        // raw action code.
        Assert.Equal((3, 1), (entry.Id, page.Total));
        Assert.NotEqual(entry.Action, entry.FriendlyAction);
    }

    [Fact]
    public async Task Asset_inventory_pages_and_updates_only_set_fields()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/inventory/assets", """{"assets":[{"id":1,"name":"sw","device_type":"switch","created_at":"2026-01-01"}],"total":1}""")
            .OnJson("PUT", "/api/inventory/assets/1", """{"updated":["notes"],"device_id":1}""");
        var client = new AssetInventoryClient(cloud.Client());

        var page = await client.GetAssetsAsync(search: "a&b");
        var updated = await client.UpdateAssetAsync(1, new AssetUpdateRequest(Notes: "n"));

        // The search "a&b" is escaped, so its ampersand becomes %26 instead of splitting the
        // query.
        Assert.Equal("/api/inventory/assets?limit=50&offset=0&search=a%26b", cloud.Requests[0].PathAndQuery);
        Assert.Equal("2026-01-01", Assert.Single(page.Assets).CreatedAt);
        // Only Notes was set, and only notes is sent: unset fields are left out of the update body
        // rather than written as null.
        Assert.Equal("""{"notes":"n"}""", cloud.Requests[1].Body);
        Assert.Equal(["notes"], updated.Updated);
    }

    [Fact]
    public async Task Notification_subscription_is_created_and_listed()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/notifications/subscriptions", """{"subscription_id":12}""")
            .OnJson("GET", "/api/notifications/subscriptions",
                """{"subscriptions":[{"id":12,"channel":"whatsapp","target":"+15551234567","device_filter":[1,2],"enabled":true}]}""");
        var client = new NotificationsClient(cloud.Client());

        var id = await client.CreateSubscriptionAsync(new NotificationSubscriptionRequest("email", "a@x"));
        var subs = await client.GetSubscriptionsAsync();

        Assert.Equal(12, id);
        // No device filter was given, and device_filter still goes out as an empty array.
        Assert.Contains("\"device_filter\":[]", cloud.Requests[0].Body);
        Assert.Equal([1, 2], subs[0].DeviceFilter);
        // TargetDisplay masks the target. From "+15551234567" it keeps the first six characters
        // and replaces the rest with three asterisks.
        Assert.Equal("+15551***", subs[0].TargetDisplay);
    }

    [Fact]
    public async Task Device_support_matrix_and_model_catalogue()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/support/devices", """{"categories":[{"key":"sw","label":"Switches","devices":[{"model":"S1","features":["poe"]}]}],"total":1,"v2_count":1}""")
            .OnJson("GET", "/api/device-models/", """[{"id":4,"model_name":"S1","firmware_page_url":"https://fw"}]""");
        var api = cloud.Client();

        var matrix = await new DeviceSupportClient(api).GetSupportedDevicesAsync();
        var models = await new DeviceModelsClient(api).GetMyDeviceModelsAsync();

        Assert.Equal(["poe"], matrix.Categories[0].Devices[0].Features);
        Assert.Equal("https://fw", Assert.Single(models).FirmwarePageUrl);
    }

    [Fact]
    public async Task Mqtt_diagnostics_read_clients_and_auth_events()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/mqtt-diagnostics/clients", """[{"device_id":1,"device_name":"cam","connected":true}]""")
            .OnJson("GET", "/api/mqtt-diagnostics/auth-events",
                """[{"timestamp":"t","device_id":1,"device_name":"cam","would_allow":false,"reason":"bad password","device_type":"camera"}]""");
        var client = new MqttDiagnosticsClient(cloud.Client());

        var clients = await client.GetClientsAsync();
        var events = await client.GetAuthEventsAsync("24h");

        // The argument of GetAuthEventsAsync goes out as the since query value; Requests[0] was
        // the clients call.
        Assert.Equal("/api/mqtt-diagnostics/auth-events?since=24h", cloud.Requests[1].PathAndQuery);
        Assert.Equal(("cam", true), (clients[0].DeviceName, clients[0].Connected));
        Assert.False(Assert.Single(events).WouldAllow);
    }

    [Fact]
    public async Task Announcements_list_and_an_outage_reads_as_none()
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/announcements", """[{"id":1,"title":"Upgrade","pinned":true}]""");
        var items = await new AnnouncementsClient(cloud.Client()).GetActiveAsync();
        // A FakeCloud with no replies registered makes the call fail, and GetActiveAsync must then
        // return an empty list instead of throwing.
        var none = await new AnnouncementsClient(new FakeCloud().Client()).GetActiveAsync();

        // The announcement carries no severity and gets "info".
        Assert.Equal(("Upgrade", "info", true), (items[0].Title, items[0].Severity, items[0].Pinned));
        Assert.Empty(none);
    }

    [Fact]
    public async Task WhatsApp_link_token_status_and_unlink()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/whatsapp-link/token", """{"token":"t1","wa_link":"https://wa.me/x","expires_at":"2026-05-01T00:00:00Z"}""")
            .OnJson("GET", "/api/whatsapp-link/status", """{"status":"linked","phone_e164":"+886900000000"}""")
            .OnJson("DELETE", "/api/whatsapp-link/unlink", "", HttpStatusCode.Conflict);
        var client = new WhatsAppLinkClient(cloud.Client());

        var token = await client.CreateTokenAsync();
        var status = await client.GetStatusAsync();
        // The 409 with an empty body becomes a WhatsAppLinkException that carries the status and a
        // fixed message naming it.
        var ex = await Assert.ThrowsAsync<WhatsAppLinkException>(client.UnlinkAsync);

        // expires_at is parsed into a date, so its Year can be compared.
        Assert.Equal(("t1", 2026), (token.Token, token.ExpiresAt.Year));
        Assert.Equal("linked", status.Status);
        Assert.Equal((409, "Failed to unlink WhatsApp (409)"), (ex.StatusCode, ex.Message));
    }

    /// <summary>
    /// Each row pairs an error body with the message TierException must carry. A detail string is
    /// used as is, and a detail object gives its message. A detail array gives its msg values
    /// joined by "; ". A body that isn't JSON gives a fallback naming the action and the status.
    /// </summary>
    public static TheoryData<string, string> ErrorBodies => new()
    {
        { """{"detail":"Tier is in use"}""", "Tier is in use" },
        { """{"detail":{"message":"No permission","status":403}}""", "No permission" },
        { """{"detail":[{"msg":"Field required"},{"msg":"Too long"}]}""", "Field required; Too long" },
        { "<html>bad gateway</html>", "Failed to delete tier (400)" },
    };

    [Theory]
    [MemberData(nameof(ErrorBodies))]
    public async Task Server_detail_becomes_the_error_message(string body, string message)
    {
        // On takes a raw handler, so the body goes out unchanged. StringContent labels it
        // text/plain, which means the client must read the detail whatever the content type says.
        var cloud = new FakeCloud().On("DELETE", "/api/tiers/3", (_, _) =>
            new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent(body, Encoding.UTF8) });

        var ex = await Assert.ThrowsAsync<TierException>(() => new TierClient(cloud.Client()).DeleteTierAsync(3));

        // The status stays available as the int 400 next to the message.
        Assert.Equal((400, message), (ex.StatusCode, ex.Message));
    }
}
