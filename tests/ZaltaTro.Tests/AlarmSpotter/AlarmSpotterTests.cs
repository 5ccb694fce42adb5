/*
 * Checks when a realtime event should open the alarm monitor and how the wall-layout gate
 * debounces repeated alarms. Events are parsed by EventsWebSocketClient.ParseEvent and then judged
 * by AlarmSpotterDecision. The gate keeps the time of its last fire across Decide calls, so the
 * order of calls matters. The chime simply follows the mute flag.
 */
using ZaltaTro.Core.AlarmSpotter;
using ZaltaTro.Core.Realtime;

namespace ZaltaTro.Tests.AlarmSpotter;

public class AlarmSpotterTests
{
    /// <summary>
    /// Only the first row yields a device: "Motion" passes despite its capital. A temperature
    /// trigger, a device id given as a string, a missing device id and a lowercase event name all
    /// give null.
    /// </summary>
    [Theory]
    [InlineData("""{"event":"RuleTrigger","device_id":3,"trigger_type":"Motion","trigger_device_id":12}""", 12)]
    [InlineData("""{"event":"RuleTrigger","trigger_type":"temperature","trigger_device_id":7}""", null)]
    [InlineData("""{"event":"RuleTrigger","trigger_type":"motion","trigger_device_id":"7"}""", null)]
    [InlineData("""{"event":"RuleTrigger","trigger_type":"motion"}""", null)]
    [InlineData("""{"event":"ruletrigger","trigger_type":"motion","trigger_device_id":7}""", null)]
    public void A_realtime_event_pops_the_monitor_only_for_a_supported_rule_trigger_naming_a_device(string raw, int? deviceId)
    {
        var evt = EventsWebSocketClient.ParseEvent(raw);

        Assert.NotNull(evt);
        Assert.Equal(deviceId, AlarmSpotterDecision.PopupDeviceId(evt));
    }

    [Fact]
    public void The_wall_layout_follows_an_alarm_at_most_once_per_debounce_window_and_the_chime_obeys_mute()
    {
        var gate = new AlarmSpotterWallLayoutGate();
        var rule = new AlarmSpotterWallLayoutRule(true, 9, 10);
        var t = DateTimeOffset.Parse("2024-05-01T12:00:00Z");

        // With a 10 second debounce: t fires; t+5 is blocked; the disabled rule at t+20 does not
        // fire and does not count as a fire. t+10 therefore fires, exactly 10 seconds after t. A
        // negative debounce lets the next call fire at once.
        var decisions = new[]
        {
            gate.Decide(12, rule, t),
            gate.Decide(7, rule, t.AddSeconds(5)),
            gate.Decide(7, rule with { Enabled = false }, t.AddSeconds(20)),
            gate.Decide(7, rule, t.AddSeconds(10)),
            gate.Decide(12, rule with { DebounceSeconds = -1 }, t.AddSeconds(10)),
        };

        Assert.Equal(new[] { true, false, false, true, true }, decisions.Select(d => d.Fire));
        // A blocked decision still carries the alarm's device 7 and the rule's 9.
        Assert.Equal(new AlarmSpotterWallLayoutDecision(false, 7, 9), decisions[1]);
        Assert.True(AlertSoundDecision.ShouldPlay(muted: false));
        Assert.False(AlertSoundDecision.ShouldPlay(muted: true));
    }
}
