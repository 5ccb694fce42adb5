using ZaltaTro.Core;

namespace ZaltaTro.Core.Automation;

/// <summary>
/// The hub's declarative-rule snapshot handed to <see cref="WallSpotlightDecider.Decide"/>:
/// only the fields the spotlight rule needs.
/// </summary>
/// <param name="Enabled">Whether the rule is switched on.</param>
/// <param name="DeviceId">The SENSOR device it watches (matched against a detection event's
/// <c>device_id</c>); <c>null</c> = any device.</param>
/// <param name="EventTypeContains">Case-insensitive substring a detection event's type must
/// contain (e.g. <c>privacy_violation</c>); empty = any detection event.</param>
/// <param name="SpotlightSeconds">The spotlight window to dispatch.</param>
public record WallSpotlightRule(
    bool Enabled, int? DeviceId, string EventTypeContains, int SpotlightSeconds);

/// <summary>
/// A firing decision: the sensor device to spotlight and the window, plus the triggering event
/// id.
/// </summary>
public record WallSpotlightDecision(int DeviceId, int SpotlightSeconds, int TriggeringEventId);

/// <summary>
/// The pure decision result: the decision to ACT on, if any, and the new high-water mark the
/// hub persists so the next cycle sees only events newer than this one.
/// </summary>
public record WallSpotlightOutcome(WallSpotlightDecision? Decision, int NewHighWaterMark);

/// <summary>
/// The desktop hub's in-process wall-spotlight decision. Nothing in this class touches the
/// network or a device; the caller owns polling, dispatching and persisting the mark.
/// </summary>
/// <remarks>
/// <list type="number">
/// <item><description><b>Disabled → no decision, but still advance the cursor.</b> The
/// high-water mark advances past the considered events so toggling a rule on later doesn't
/// sweep up a stale backlog.</description></item>
/// <item><description><b>The NEWEST matching detection event wins.</b> Among events strictly
/// newer than the high-water mark whose <c>device_id</c> matches the rule's device (or any
/// device when the rule targets none) and whose type contains the marker, the event with
/// the HIGHEST id decides the rule.</description></item>
/// <item><description><b>Net-new events only.</b> Only events newer than the persisted
/// high-water mark are considered, so an already-processed event never re-dispatches.
/// </description></item>
/// </list>
/// <para>
/// <b>The first call is a GATE, not a processing event</b> (<see cref="NeverPolled"/>): it
/// decides nothing and only moves the mark up to the newest event seen.
/// </para>
/// </remarks>
public static class WallSpotlightDecider
{
    /// <summary>The high-water-mark sentinel the FIRST call receives when the hub has never
    /// persisted one: decide nothing, only move the mark up to the newest event.</summary>
    public const int NeverPolled = -1;

    /// <summary>
    /// From the hub's rule (<c>WallSpotlightRule</c>), the persisted high-water
    /// mark (the newest detection event id the hub has already decided over — <see
    /// cref="NeverPolled"/> on the FIRST call), and the detection events, return the
    /// spotlight decision (or null) plus the new high-water mark to persist. Pure: no API,
    /// no device.
    /// </summary>
    /// <param name="events">Detection events; only those with an id strictly
    /// greater than <paramref name="highWaterMark"/> are considered. Each <see cref="AiEvent"/>
    /// carries the fields this needs (<c>Id</c>, <c>DeviceId</c>, <c>EventType</c>).</param>
    /// <param name="rule">The rule the decision is made under (enabled, device scope, type
    /// mask, window).</param>
    /// <param name="highWaterMark">The newest event id the hub has ALREADY decided over, or
    /// <see cref="NeverPolled"/> on the first call (decides nothing).</param>
    public static WallSpotlightOutcome Decide(
        IReadOnlyList<AiEvent> events, WallSpotlightRule rule, int highWaterMark)
    {
        // The mark every return carries: the highest of the stored mark and every event id.
        int newHighWaterMark = highWaterMark;
        // The mark is computed over every event before either early return, so the first-call and
        // disabled paths still advance it. For example, a stored mark of 40 and event ids 38, 41,
        // 45 give 45, and 38 has no effect.
        foreach (AiEvent evt in events)
        {
            if (evt.Id > newHighWaterMark)
                newHighWaterMark = evt.Id;
        }

        // Both the first call and a disabled rule end here with no decision. The caller persists
        // the advanced mark, so those events are never reconsidered and a later enable starts from
        // fresh events only.
        if (highWaterMark == NeverPolled || !rule.Enabled)
            return new WallSpotlightOutcome(null, newHighWaterMark);

        AiEvent? latest = null;
        foreach (AiEvent evt in events)
        {
            // The comparison is strict. An event whose id equals the stored mark was already
            // decided over in an earlier cycle.
            if (evt.Id <= highWaterMark)
                continue;
            // An event without a device id cannot name a spotlight target, so it is skipped even
            // when the rule targets any device.
            if (evt.DeviceId is not int fireDeviceId)
                continue;
            // A null rule device means any device, so this filter applies only when the rule names
            // one.
            if (rule.DeviceId is int ruleDeviceId && ruleDeviceId != fireDeviceId)
                continue;
            // An empty marker matches every event type. A null event type is compared as empty, so
            // it matches only when the marker is empty.
            if (string.IsNullOrEmpty(rule.EventTypeContains) is false
                && (evt.EventType ?? "").Contains(
                    rule.EventTypeContains, StringComparison.OrdinalIgnoreCase) is false)
                continue;
            // The input order does not matter because the highest id wins. When two events share
            // an id, the first one seen is kept.
            if (latest is null || evt.Id > latest.Id)
                latest = evt;
        }

        // Any event kept by the loop already has a device id. This pattern rebinds that id as a
        // non-null int for the decision.
        if (latest is null || latest.DeviceId is not int winningDeviceId)
            return new WallSpotlightOutcome(null, newHighWaterMark);

        // The rule's window is passed through unchanged. The returned mark may be higher than the
        // triggering id when newer events did not match.
        return new WallSpotlightOutcome(
            new WallSpotlightDecision(winningDeviceId, rule.SpotlightSeconds, latest.Id),
            newHighWaterMark);
    }
}
