/*
 * Tests two automation pieces against fixed inputs. The first is WallSpotlightDecider.Decide,
 * which takes an event list, a rule and a high-water mark and returns an optional spotlight
 * decision plus the next mark to pass back on the following poll. The second is
 * RemediationActionsParser.Parse, which turns runbook JSON into typed actions and throws
 * FormatException on bad shapes.
 */
using ZaltaTro.Core.Automation;

namespace ZaltaTro.Tests.Automation;

public class AutomationRulesTests
{
    /// <summary>
    /// Every field except id, device and type is fixed filler, so only those three can steer the
    /// decider.
    /// </summary>
    private static AiEvent Event(int id, int? deviceId, string type) => new(id, deviceId, "cam", type, null, "", "", "", 0, "t");

    [Fact]
    public void Spotlight_picks_the_newest_matching_event_past_the_mark()
    {
        // Trace with mark 40: 38 is below the mark, 47 is the wrong type, and 46 has no device.
        // That leaves 41 and 45, and the newest is 45 on device 8. The filter "privacy" matches
        // "Privacy_Violation", so the type test ignores case and does not need the whole type.
        var events = new[] { Event(41, 7, "privacy_violation"), Event(45, 8, "Privacy_Violation"), Event(46, null, "privacy_violation"), Event(47, 9, "motion"), Event(38, 7, "privacy_violation") };
        var rule = new WallSpotlightRule(true, null, "privacy", 30);

        var outcome = WallSpotlightDecider.Decide(events, rule, highWaterMark: 40);

        Assert.Equal(new WallSpotlightDecision(8, 30, 45), outcome.Decision);
        // The mark moves to the highest id seen (47) even though that event did not match.
        Assert.Equal(47, outcome.NewHighWaterMark);
        // With device 7 and mark 41, event 41 is not strictly past the mark and 38 is below it, so
        // nothing is picked.
        Assert.Null(WallSpotlightDecider.Decide(events, rule with { DeviceId = 7 }, 41).Decision);
    }

    [Fact]
    public void Spotlight_first_poll_and_disabled_rule_only_advance_the_mark()
    {
        var events = new[] { Event(5, 1, "x") };

        // A first poll only records the mark, so a backlog present at start-up is never
        // spotlighted.
        var first = WallSpotlightDecider.Decide(events, new WallSpotlightRule(true, null, "", 10), WallSpotlightDecider.NeverPolled);
        // A disabled rule still moves the mark from 1 to 5, so re-enabling it does not replay old
        // events.
        var disabled = WallSpotlightDecider.Decide(events, new WallSpotlightRule(false, null, "", 10), 1);

        Assert.Equal((null, 5), (first.Decision, first.NewHighWaterMark));
        Assert.Equal((null, 5), (disabled.Decision, disabled.NewHighWaterMark));
    }

    [Fact]
    public void Runbook_actions_parse_typed_parameters()
    {
        var actions = RemediationActionsParser.Parse("""[{"type":"poe_restart","params":{"port":3,"delay":1.5,"force":true,"note":"n","extra":{"a":1}}},{"type":"notify"}]""");

        Assert.Equal(["poe_restart", "notify"], actions.Select(a => a.Type));
        // Each JSON kind keeps its type: 3 stays an int, 1.5 a double and true a bool. The nested
        // object comes back as its raw JSON text.
        Assert.Equal<object?>([3, 1.5, true, "n", "{\"a\":1}"], actions[0].Params!.Values);
        // An action without "params" gets null, not an empty dictionary.
        Assert.Null(actions[1].Params);
        // Whitespace-only input yields an empty list rather than an exception.
        Assert.Empty(RemediationActionsParser.Parse("  "));
    }

    /// <summary>
    /// The cases cover a root object instead of an array, an action with no type, a non-string
    /// type, and an array entry that is a bare string.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"x"}""")]
    [InlineData("""[{"params":{}}]""")]
    [InlineData("""[{"type":7}]""")]
    [InlineData("""["poe_restart"]""")]
    public void Runbook_actions_reject_malformed_input(string json)
    {
        Assert.Throws<FormatException>(() => RemediationActionsParser.Parse(json));
    }
}
