/*
 * Tests the billing, reports and SLA clients against FakeCloud, a scripted HTTP stub. FakeCloud
 * maps method and path to canned replies and records every request's path, body and authorization
 * in cloud.Requests. Each test registers replies, drives a client through its call sequence, then
 * checks the parsed records and the recorded requests. Together they show lenient reading of
 * numbers sent as strings, skipping of non-object list entries, and mapping of server refusals to
 * exceptions carrying the status code and reason.
 */
using System.Net;
using System.Text;
using ZaltaTro.Core.Billing;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Billing;

public class BillingClientsTests
{
    [Fact]
    public async Task Billing_summary_accounts_and_invoices_are_read()
    {
        // The revenue arrives as the string "12000.5" but is read as a number. The non-string
        // model 1 and the invoice entry "x" are dropped, so each list still holds one item.
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/billing/summary", """{"active_accounts":3,"total_invoices":5,"paid":4,"pending":1,"total_revenue_twd":"12000.5","supported_models":["per_device","flat",1]}""")
            .OnJson("GET", "/api/billing/accounts", """{"accounts":[{"id":7,"name":"Acme","device_count":12,"status":"active"}]}""")
            .OnJson("GET", "/api/billing/invoices", """[{"id":30,"invoice_number":"INV-30","account_id":7,"amount_twd":990,"status":"pending"},"x"]""");
        var client = new BillingClient(cloud.Client());

        var summary = await client.GetSummaryAsync();
        var account = Assert.Single((await client.GetAccountsAsync())!);
        var invoice = Assert.Single((await client.GetInvoicesAsync())!);

        Assert.Equal((3, 1, 12000.5), (summary!.ActiveAccounts, summary.Pending, summary.TotalRevenueTwd));
        Assert.Equal(["per_device", "flat"], summary.SupportedModels);
        Assert.Equal((7, "Acme", 12), (account.Id, account.Name, account.DeviceCount));
        // The integer amount 990 is read as the double 990.0.
        Assert.Equal(("INV-30", 990.0, 7), (invoice.InvoiceNumber, invoice.AmountTwd, invoice.AccountId));
    }

    [Fact]
    public async Task Invoice_is_generated_then_marked_paid()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/billing/invoices/generate", """{"id":31}""")
            .OnJson("POST", "/api/billing/invoices/31/mark-paid", """{"status":"paid"}""");
        var client = new BillingClient(cloud.Client());

        // No billing model is given here, and the body checked below has no billing_model key, so
        // an unset optional field is left out rather than sent as null.
        var id = await client.GenerateInvoiceAsync(new InvoiceGenerateRequest(7, "2026-02-01", "2026-02-28"));
        // The id 31 taken from the generate reply becomes part of the mark-paid path.
        await client.MarkPaidAsync(id);

        Assert.Equal("""{"account_id":7,"period_start":"2026-02-01","period_end":"2026-02-28"}""", cloud.Requests[0].Body);
        Assert.Equal(2, cloud.Requests.Count);
    }

    /// <summary>
    /// A 422 reply takes its message from the first "msg" in the detail list. A 200 reply without
    /// an id still throws, with status code 0 and a hint to check the invoice list.
    /// </summary>
    [Theory]
    [InlineData(422, """{"detail":[{"msg":"period_end before period_start"}]}""", 422, "period_end before period_start")]
    [InlineData(200, """{"status":"queued"}""", 0, "Invoice generation returned no invoice id; check the invoice list.")]
    public async Task Invoice_generation_failures_carry_status_and_reason(int status, string body, int code, string message)
    {
        var cloud = new FakeCloud().OnJson("POST", "/api/billing/invoices/generate", body, (HttpStatusCode)status);

        var ex = await Assert.ThrowsAsync<BillingException>(() =>
            new BillingClient(cloud.Client()).GenerateInvoiceAsync(new InvoiceGenerateRequest(7, "b", "a", "flat")));

        Assert.Equal((code, message), (ex.StatusCode, ex.Message));
        // Even when generation fails, the request was sent, and it carries the billing model when
        // one is set.
        Assert.Contains("\"billing_model\":\"flat\"", cloud.Requests[0].Body);
    }

    [Fact]
    public async Task An_empty_summary_reply_means_nothing_is_available()
    {
        // A 204 reply with no body makes the summary null instead of throwing.
        var cloud = new FakeCloud().On("GET", "/api/billing/summary", (_, _) => new HttpResponseMessage(HttpStatusCode.NoContent));

        Assert.Null(await new BillingClient(cloud.Client()).GetSummaryAsync());
    }

    [Fact]
    public async Task Report_is_created_run_and_its_pdf_downloaded()
    {
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.4");
        // The runs reply wraps its list in "runs", and the reports reply gives filter_json as an
        // object rather than a string.
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/reports", """{"id":4}""")
            .OnJson("GET", "/api/reports", """[{"id":4,"name":"Weekly","filter_json":{"source":"devices"},"enabled":true}]""")
            .OnJson("POST", "/api/reports/4/run", "{}")
            .OnJson("GET", "/api/reports/4/runs", """{"runs":[{"id":40,"started_at":"t","status":"done","output_size_bytes":8}]}""")
            .On("GET", "/api/reports/runs/40/pdf", (_, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(pdf) });
        var client = new ReportsClient(cloud.Client());

        var id = await client.CreateReportAsync(new ReportCreate("Weekly", "{}", Recipients: """["a@x"]""", FilterPresetId: 2));
        var report = Assert.Single((await client.GetReportsAsync())!);
        await client.RunNowAsync(id);
        var run = Assert.Single((await client.GetRunHistoryAsync(id))!);

        Assert.Equal("""{"name":"Weekly","output_format":"pdf","enabled":true,"filter_json":"{}","filter_preset_id":2,"recipients_json":"[\u0022a@x\u0022]"}""", cloud.Requests[0].Body);
        // An object-valued filter_json is kept as its raw JSON string.
        Assert.Equal(("{\"source\":\"devices\"}", true), (report.FilterJson, report.Enabled));
        // The run entry has no report id, so ReportId is filled from the id passed to
        // GetRunHistoryAsync.
        Assert.Equal((4, "done"), (run.ReportId, run.Status));
        Assert.Equal(pdf, await client.DownloadPdfAsync(run.Id));
    }

    [Fact]
    public async Task A_missing_pdf_route_is_a_404_reports_exception()
    {
        // No route is registered, so FakeCloud answers 404, and the client surfaces it as
        // ReportsException.
        var ex = await Assert.ThrowsAsync<ReportsException>(() => new ReportsClient(new FakeCloud().Client()).DownloadPdfAsync(1));

        Assert.Equal(404, ex.StatusCode);
    }

    [Fact]
    public async Task Sla_summary_reads_devices_and_incidents()
    {
        // sla_percent arrives as the string "98.5" and each device has no "days" field.
        var cloud = new FakeCloud().OnJson("GET", "/api/sla/summary",
            """{"avg_sla_percent":99.1,"total_devices":1,"devices":[{"device_id":2,"device_name":"gw","sla_percent":"98.5","incidents":[{"started":"s","duration_mins":12}]}]}""");

        var summary = await new SlaClient(cloud.Client()).GetSummaryAsync(7);

        Assert.Equal("/api/sla/summary?days=7", cloud.Requests[0].PathAndQuery);
        var device = Assert.Single(summary.Devices);
        // Days is filled with the requested 7, and the integer incident duration 12 is read as the
        // double 12.0.
        Assert.Equal((99.1, 98.5, 7, 12.0), (summary.AvgSlaPercent, device.SlaPercent, device.Days, device.Incidents[0].DurationMins));
    }
}
