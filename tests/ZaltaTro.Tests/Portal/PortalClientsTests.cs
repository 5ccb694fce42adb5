/*
 * Tests the captive portal clients against canned JSON from the fake cloud: configs, templates,
 * vouchers, analytics and the reseller dashboard. Beyond field mapping, the tests check several
 * rules. The create request leaves unset fields out, and list items of the wrong JSON kind are
 * skipped. A missing voucher status bucket reads as zero, a missing portal id comes from the
 * argument, and numbers sent as strings parse the same under a comma-decimal culture.
 */
using System.Globalization;
using System.Text.Json;
using ZaltaTro.Core.Portal;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Portal;

public class PortalClientsTests
{
    [Fact]
    public async Task Captive_portal_configs_list_and_create_omits_unset_fields()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/portal/configs", """[{"id":3,"name":"Lobby","slug":"lobby","enabled":true,"walled_garden":["a.com",1],"device_ids":[7]}]""")
            .OnJson("POST", "/api/portal/configs", """{"id":4}""");
        var client = new PortalConfigClient(cloud.Client());

        var portal = Assert.Single(await client.GetConfigsAsync());
        // The create record is positional: nulls mark fields the request should omit, such as
        // slug, while set values such as the name "Cafe" and 60 for session timeout are sent.
        var id = await client.CreateAsync(new PortalConfigCreate("Cafe", null!, null, true, null!, null!, null!, null!, null!, null!, null!, null!,
            true, false, null!, false, false, false, true, false, false, false, false, null!, 60, null, null, null, false, null!, null!, null!, null!));

        Assert.Equal("lobby", portal.Slug);
        // The number 1 in walled_garden is dropped, leaving only the string entry.
        Assert.Equal(["a.com"], portal.WalledGarden);
        Assert.Equal([7], portal.DeviceIds);
        Assert.Equal(4, id);
        // Requests[1] is the POST, because the GET list call was recorded first.
        using var sent = JsonDocument.Parse(cloud.Requests[1].Body);
        Assert.Equal(("Cafe", 60), (sent.RootElement.GetProperty("name").GetString(), sent.RootElement.GetProperty("session_timeout_min").GetInt32()));
        Assert.False(sent.RootElement.TryGetProperty("slug", out _));
    }

    [Fact]
    public async Task Portal_templates_list()
    {
        // The second element is an array rather than an object and is skipped, so the list holds
        // one template.
        var cloud = new FakeCloud().OnJson("GET", "/api/portal/custom-templates", """[{"id":2,"name":"Hotel","welcome_title":"Welcome"},[]]""");

        var template = Assert.Single(await new PortalTemplateClient(cloud.Client()).GetTemplatesAsync());

        Assert.Equal(("Hotel", "Welcome"), (template.Name, template.WelcomeTitle));
    }

    [Fact]
    public async Task Vouchers_are_generated_listed_and_totalled()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/portal/vouchers/3/batch", """{"created":2,"batch_name":"b1","codes":["A1","B2"]}""")
            .OnJson("GET", "/api/portal/vouchers/3", """[{"id":1,"portal_id":3,"code":"A1","status":"unused","data_limit_mb":null}]""")
            .OnJson("GET", "/api/portal/vouchers/3/revenue", """{"currency":"TWD","revenue_total":150,"by_status":{"used":{"count":3,"amount":150}}}""");
        var client = new PortalVoucherClient(cloud.Client());

        // Only the count and two named options are set, and the body holds exactly those three
        // keys.
        var batch = await client.GenerateVouchersWithOptionsAsync(3, new VoucherBatchCreate(2, DurationMin: 60, Price: 50));
        var voucher = Assert.Single(await client.GetVouchersAsync(3));
        var revenue = await client.GetRevenueAsync(3);

        Assert.Equal("""{"count":2,"duration_min":60,"price":50}""", cloud.Requests[0].Body);
        Assert.Equal(["A1", "B2"], batch.Codes);
        Assert.Equal(("A1", (double?)null), (voucher.Code, voucher.DataLimitMb));
        // The revenue body has no unused bucket, which reads as a zero count, and no portal id,
        // which comes from the argument 3.
        Assert.Equal((3, 0, 150.0, 3), (revenue.Used.Count, revenue.Unused.Count, revenue.RevenueTotal, revenue.PortalId));
    }

    [Fact]
    public async Task Voucher_string_amounts_parse_the_same_under_a_comma_decimal_culture()
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/portal/vouchers/3", """[{"id":1,"portal_id":3,"code":"A1","data_limit_mb":"1.5"}]""");
        var culture = CultureInfo.CurrentCulture;
        // Under de-DE a culture-sensitive parse of "1.5" would not yield 1.5.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(1.5, Assert.Single(await new PortalVoucherClient(cloud.Client()).GetVouchersAsync(3)).DataLimitMb);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task Portal_analytics_read_by_day_auth_and_hour()
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/portal/analytics/3",
            """{"total_sessions":10,"unique_visitors":7,"by_auth_method":{"voucher":6},"by_hour":{"9":4},"by_day":[{"date":"2026-03-01","count":10}]}""");

        var analytics = await new PortalAnalyticsClient(cloud.Client()).GetAnalyticsAsync(3, days: 7);

        Assert.Equal("/api/portal/analytics/3?days=7", cloud.Requests[0].PathAndQuery);
        // by_hour keys stay strings, so hour 9 is looked up as "9".
        Assert.Equal((10, 6, 4, "2026-03-01"), (analytics.TotalSessions, analytics.ByAuthMethod["voucher"], analytics.ByHour["9"], analytics.ByDay[0].Date));
    }

    [Fact]
    public async Task Reseller_portal_dashboard_and_devices()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/portal/dashboard", """{"total_devices":5,"online":4,"offline":1,"uptime_pct":99.5}""")
            .OnJson("GET", "/api/portal/devices", """{"devices":[{"id":1,"name":"gw","status":"online"}]}""");
        var client = new ResellerPortalClient(cloud.Client());

        var dashboard = await client.GetDashboardAsync();
        var devices = await client.GetDevicesAsync();

        Assert.Equal((5, 4, 99.5), (dashboard.TotalDevices, dashboard.Online, dashboard.UptimePercent));
        Assert.Equal("gw", Assert.Single(devices).Name);
    }
}
