/*
 * Exercises the AI config assistant and the suggestions client against canned replies. A command
 * is parsed first and its returned id is then used to build the confirm route. Blank input fails
 * with status code 0. Suggestion lists are read and one entry is dismissed.
 */
using ZaltaTro.Core.Ai;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Ai;

public class AiClientsTests
{
    [Fact]
    public async Task Config_command_is_parsed_then_confirmed()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/ai/config/parse",
                """{"id":21,"raw_input":"reboot all ups","parsed_device_type":"ups","parsed_device_id":"all","status":"pending","parsed_params":{"ups_device_ids":[1,2],"confidence":0.6}}""")
            .OnJson("POST", "/api/ai/config/confirm/21", """{"id":21,"status":"executed","result":{"summary":"2 ok","success_count":2}}""");
        var client = new AiConfigAssistantClient(cloud.Client());

        // ParseAsync posts {"text":...}. The reply's id 21 feeds ConfirmAsync, which calls
        // /confirm/21. ups_device_ids [1,2] gives a target count of 2, parsed_device_id "all"
        // makes TargetsAll true, and the confidence comes from parsed_params. A missing failure
        // count reads as 0.
        var command = await client.ParseAsync("reboot all ups");
        var confirmed = await client.ConfirmAsync(command.Id);

        Assert.Equal("""{"text":"reboot all ups"}""", cloud.Requests[0].Body);
        Assert.Equal((2, true, 0.6), (command.TargetDeviceCount(), command.TargetsAll(), command.Confidence));
        Assert.Equal(("executed", "2 ok", 2, 0), (confirmed.Status, confirmed.Result.Summary, confirmed.Result.SuccessCount, confirmed.Result.FailureCount));
        Assert.Equal(0, (await Assert.ThrowsAsync<AiConfigAssistantException>(() => client.ParseAsync(""))).StatusCode);
    }

    [Fact]
    public async Task Suggestions_are_listed_and_dismissed()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/suggestions", """[{"id":5,"site_id":1,"category":"wifi","severity":"warning","message":"Change channel"},"x"]""")
            .OnJson("DELETE", "/api/suggestions/5", "{}");
        var client = new AiSuggestionsClient(cloud.Client());

        // The list holds a non-object "x" beside the real suggestion. Only one suggestion comes
        // back, so such elements are skipped. Dismissal goes out as a DELETE on
        // /api/suggestions/5.
        var suggestion = Assert.Single(await client.GetSuggestionsAsync());
        await client.DismissSuggestionAsync(suggestion.Id);

        Assert.Equal(("wifi", "Change channel"), (suggestion.Category, suggestion.Message));
        Assert.Equal("DELETE", cloud.Requests[1].Method.Method);
    }
}
