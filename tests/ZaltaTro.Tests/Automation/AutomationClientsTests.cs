/*
 * Runs the automation clients against a faked cloud that answers each method and path and records
 * every request. The clients covered are rules, remediation runbooks, autopilot, maintenance
 * windows, bulk actions, bulk config pushes, the assistant and AI events. Each test checks how
 * typed inputs become query strings or sparse JSON bodies, and how loose replies map back to typed
 * results. These replies include string-encoded arrays, string numbers, missing fields and
 * non-object list elements. Input that cannot be sent, and replies lacking required ids, surface
 * as the client's exception with StatusCode 0 rather than an HTTP status.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using ZaltaTro.Core.Automation;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Automation;

public class AutomationClientsTests
{
    [Fact]
    public async Task Rule_is_created_from_the_editor_and_read_back()
    {
        // The handler echoes the posted body with "id":11 spliced in, so the rule read back
        // reflects exactly what was sent.
        var cloud = new FakeCloud().On("POST", "/api/rules", (_, body) => FakeCloud.Json(body.Replace("{", "{\"id\":11,", StringComparison.Ordinal)));
        var action = RuleEditorParameters.RestoreActionParameters(null, null);
        action.SetEmailRecipient("ops@x");
        var upsert = new RuleUpsert("Offline mail", true, "device_offline", null, " 5 ", "send_email", action, "");

        var rule = await new RulesClient(cloud.Client()).CreateAsync(upsert);

        using var sent = JsonDocument.Parse(cloud.Requests[0].Body);
        // The trigger device id " 5 " is trimmed and sent as the number 5. The empty action device
        // id is left out of the body.
        Assert.Equal(5, sent.RootElement.GetProperty("trigger_device_id").GetInt32());
        Assert.False(sent.RootElement.TryGetProperty("action_device_id", out _));
        Assert.Equal((11, "Offline mail", 5, (int?)null), (rule.Id, rule.Name, rule.TriggerDeviceId, rule.ActionDeviceId));
        Assert.Equal("ops@x", ((JsonElement)rule.ActionParams!["email"]).GetString());
    }

    [Fact]
    public async Task A_device_id_that_is_not_a_number_fails_before_sending()
    {
        var cloud = new FakeCloud();
        var upsert = new RuleUpsert("r", true, "schedule", null, "abc", "webhook", null, null);

        // "abc" cannot be parsed as a device id, so the exception carries status 0 and the cloud
        // records no request.
        var ex = await Assert.ThrowsAsync<RulesException>(() => new RulesClient(cloud.Client()).CreateAsync(upsert));

        Assert.Equal(0, ex.StatusCode);
        Assert.Empty(cloud.Requests);
    }

    [Fact]
    public void Editing_keeps_hidden_keys_and_drops_the_editor_owned_ones()
    {
        var stored = new Dictionary<string, object> { ["email"] = "old@x", ["subject"] = "s", ["retries"] = 3 };

        // For send_email, the editor owns "email" and "subject", so only the hidden key "retries"
        // is kept. For device_offline, "timeout_minutes" is owned and "grace" is kept. IsSmsAction
        // matches "Send_SMS" regardless of case.
        var sameType = RuleEditorParameters.RestoreActionParameters("send_email", stored);
        var trigger = RuleEditorParameters.RestoreTriggerParameters("device_offline", new Dictionary<string, object> { ["timeout_minutes"] = 5, ["grace"] = 1 });

        Assert.Equal(["retries"], sameType.Keys);
        Assert.Equal(["grace"], trigger.Keys);
        Assert.True(RuleActionParameters.IsSmsAction("Send_SMS"));
        Assert.False(RuleActionParameters.IsPoePortAction(null));
    }

    [Fact]
    public async Task Rules_list_templates_and_trigger()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/rules", """[{"id":1,"name":"a","enabled":true,"trigger_params":{"cron":"* * * * *"}},"x"]""")
            .OnJson("GET", "/api/rules/templates", """[{"id":"t1","name":"Notify","trigger_type":"device_offline","action_type":"send_email"}]""")
            .On("POST", "/api/rules/1/trigger", (_, _) => new HttpResponseMessage(HttpStatusCode.OK));
        var client = new RulesClient(cloud.Client());

        // The non-object "x" is skipped. A trigger answered with an empty 200 body returns "{}".
        Assert.True(Assert.Single(await client.ListAsync()).Enabled);
        Assert.Equal("send_email", Assert.Single(await client.GetTemplatesAsync()).ActionType);
        Assert.Equal("{}", await client.TriggerAsync(1));
    }

    [Fact]
    public async Task Runbooks_list_with_string_encoded_actions_and_dry_run()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/remediation/runbooks", """[{"id":3,"name":"PoE bounce","actions":"[{\"type\":\"poe_restart\",\"params\":{\"port\":4}}]","enabled":true}]""")
            .OnJson("POST", "/api/remediation/test/3", """{"execution_id":9,"status":"dry_run","action_results":[{"type":"poe_restart","ok":true}]}""");
        var client = new RemediationRunbooksClient(cloud.Client());

        // The runbook's actions arrive as a JSON string holding an array, which is decoded. Port 4
        // is read back as the string "4".
        var runbook = Assert.Single(await client.GetAllAsync());
        var dry = await client.TestAsync(3);

        Assert.Equal(("poe_restart", "4"), (runbook.Actions[0].Type, runbook.Actions[0].Params!["port"]));
        Assert.Equal((9, "dry_run", "poe_restart"), (dry.ExecutionId, dry.Status, dry.ActionResults[0].Type));
        // No reply is registered for the execute route, and ExecuteAsync surfaces that as a
        // RemediationException.
        await Assert.ThrowsAsync<RemediationException>(() => client.ExecuteAsync(3));
    }

    [Fact]
    public async Task Runbook_string_threshold_parses_the_same_under_a_comma_decimal_culture()
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/remediation/runbooks", """[{"id":3,"name":"PoE bounce","trigger_threshold":"0.5"}]""");
        var culture = CultureInfo.CurrentCulture;
        // de-DE uses a comma as its decimal separator, so "0.5" must still read as 0.5 there. The
        // previous culture is restored in finally so other tests are unaffected.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(0.5, Assert.Single(await new RemediationRunbooksClient(cloud.Client()).GetAllAsync()).TriggerThreshold);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task Autopilot_settings_read_and_sparse_update()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/autopilot/settings", """{"paused":true,"per_site":{"4":{"paused":true}}}""")
            .OnJson("POST", "/api/autopilot/settings", """{"paused":false,"confidence_threshold":0.9}""");
        var client = new AutopilotClient(cloud.Client());

        var settings = await client.GetSettingsAsync();
        // Unset fields are left out of the body. ClearQuietHours sends quiet_hours_start and
        // quiet_hours_end as null, which overrides the QuietHoursStart 22 also given. A reply
        // without confidence_threshold reads as 0.8.
        var updated = await client.UpdateSettingsAsync(new AutopilotSettingsUpdate(ConfidenceThreshold: 0.9, QuietHoursStart: 22, ClearQuietHours: true));

        Assert.Equal((true, 0.8, true), (settings.Paused, settings.ConfidenceThreshold, settings.PerSite!["4"].Paused));
        Assert.Equal("""{"confidence_threshold":0.9,"quiet_hours_start":null,"quiet_hours_end":null}""", cloud.Requests[1].Body);
        Assert.Equal(0.9, updated.ConfidenceThreshold);
    }

    [Fact]
    public async Task Maintenance_window_is_created_and_listed()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/maintenance/windows", """{"window_id":6}""")
            .OnJson("GET", "/api/maintenance/windows", """{"windows":[{"id":6,"title":"Patch","suppress_alerts":true}],"active":[]}""");
        var client = new MaintenanceClient(cloud.Client());

        var created = await client.CreateAsync(new MaintenanceWindowCreate("Patch", "2026-03-01 22:00", "2026-03-01 23:00"));
        var snapshot = await client.GetWindowsAsync();

        // The single window_id 6 becomes a one-item id list, and the unset device id is left out
        // of the body.
        Assert.Equal([6], created.WindowIds);
        Assert.DoesNotContain("device_id", cloud.Requests[0].Body);
        Assert.Equal("Patch", Assert.Single(snapshot.Windows).Title);
        Assert.Empty(snapshot.Active);
    }

    [Fact]
    public async Task Bulk_action_is_validated_submitted_and_polled()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/devices/bulk-action", """{"job_id":"j-1","status":"queued"}""")
            .OnJson("GET", "/api/devices/bulk-action/j-1", """{"job_id":"j-1","action":"reboot","status":"completed","total":2,"completed":2,"results":[{"device_id":4,"status":"completed","message":"success"}]}""");
        var client = new BulkOpsClient(cloud.Client());

        // "Reboot" with a capital letter is rejected locally with status 0. "reboot" is accepted,
        // and the body also carries created_by "admin".
        Assert.Equal(0, Assert.Throws<BulkOpsException>(() => client.BuildRequest("Reboot", [1])).StatusCode);
        var jobId = await client.SubmitBulkActionAsync("reboot", [4, 5]);
        var status = await client.GetJobStatusAsync(jobId);

        Assert.Equal("""{"action":"reboot","device_ids":[4,5],"created_by":"admin"}""", cloud.Requests[0].Body);
        Assert.Equal(("j-1", 2, "success"), (status.JobId, status.Completed, status.Results[0].Message));
    }

    [Fact]
    public async Task Bulk_action_without_a_job_id_is_an_error()
    {
        var cloud = new FakeCloud().OnJson("POST", "/api/devices/bulk-action", """{"status":"queued"}""");

        // A 200 reply without job_id still fails, with status 0.
        var ex = await Assert.ThrowsAsync<BulkOpsException>(() => new BulkOpsClient(cloud.Client()).SubmitBulkActionAsync("reboot", [1]));

        Assert.Equal(0, ex.StatusCode);
    }

    [Fact]
    public async Task Bulk_config_template_is_pushed_and_its_job_read()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/bulk-config/templates", """{"items":[{"id":2,"name":"ntp","device_type":"mikrotik","config_template":{"ntp":"pool"}}]}""")
            .OnJson("POST", "/api/bulk-config/jobs", """{"id":17}""")
            .OnJson("GET", "/api/bulk-config/jobs/17", """{"id":17,"name":"ntp","status":"partial","total":2,"succeeded":1,"failed":1,"results":[{"target_device_id":"4","status":"failed"}]}""");
        var client = new BulkConfigPushClient(cloud.Client());

        var template = Assert.Single(await client.GetTemplatesAsync());
        // Templates are read from "items". The push sends device ids as strings and returns id 17
        // as the job id. A result without details gets "{}" as DetailJson, and an empty config
        // body is refused by BuildRequest.
        var jobId = await client.PushAsync(client.BuildRequest("ntp", template.DeviceType, template.ConfigTemplateBody, ["4", "5"]));
        var job = await client.GetJobStatusAsync(jobId);

        Assert.Contains("\"target_device_ids\":[\"4\",\"5\"]", cloud.Requests[1].Body);
        Assert.Equal((17, "partial", "{}"), (job.JobId, job.Status, job.Results[0].DetailJson));
        Assert.Throws<BulkConfigPushException>(() => client.BuildRequest("x", "mikrotik", new Dictionary<string, object?>(), ["1"]));
    }

    [Fact]
    public async Task Assistant_answers_with_a_proposed_action_that_can_be_confirmed()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/assistant/ask", """{"answer":"Reboot it","message_id":"m1","confidence":0.7,"proposed_action":{"action":"reboot","device_name":"sw1","confirm_endpoint":"devices/5/reboot","confirm_payload":{"force":true}}}""")
            .OnJson("POST", "/api/devices/5/reboot", "{}");
        var client = new AiAssistantClient(cloud.Client());

        // A single proposed_action becomes a one-item ProposedActions list described as "reboot
        // (sw1)". A missing reason code reads as "no_match". Executing the action posts
        // confirm_payload to /api/ plus confirm_endpoint, and a blank question fails with status
        // 0.
        var answer = await client.AskAsync("why is sw1 down?");
        await client.ExecuteProposedActionAsync(answer.ProposedActions[0]);

        Assert.Equal(("Reboot it", "no_match", "reboot (sw1)"), (answer.Answer, answer.ReasonCode, answer.ProposedActions[0].Description));
        Assert.Equal("""{"force":true}""", cloud.Requests[1].Body);
        Assert.Equal(0, (await Assert.ThrowsAsync<AiAssistantException>(() => client.AskAsync(" "))).StatusCode);
    }

    [Fact]
    public async Task Ai_events_are_queried_by_device_and_window()
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/ai/events/db", """[{"id":1,"device_id":3,"event_type":"intrusion","label":"person"}]""");

        var events = await new AiEventsClient(cloud.Client()).GetEventsAsync(limit: 10, deviceId: 3, hours: 1.5);

        // The query lists limit, hours and device_id in that order, and 1.5 is written with a dot.
        Assert.Equal("/api/ai/events/db?limit=10&hours=1.5&device_id=3", cloud.Requests[0].PathAndQuery);
        Assert.Equal("intrusion", Assert.Single(events).EventType);
    }
}
