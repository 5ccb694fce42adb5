using System.Globalization;

namespace ZaltaTro.Core.Surveillance;

/// <summary>One grid slot: which NVR and which 1-based channel it watches.</summary>
public readonly record struct SyncChannelRef(int NvrId, int Channel);

/// <summary>
/// The resolved state of one synced slot at a grid moment:
/// <see cref="SyncSlotState.Playing"/> (a clip covers the moment — load it at
/// this offset), <see cref="SyncSlotState.Gap"/> (no footage covers the moment,
/// but the channel has some), or <see cref="SyncSlotState.Empty"/> (the channel
/// has no usable footage at all).
/// </summary>
public readonly record struct SyncSlotPlan(
    SyncChannelRef Channel,
    SyncSlotState State,
    /// <summary>The film to load — non-null only when <see cref="State"/> is Playing.</summary>
    NvrRecordingFile? File,
    /// <summary>Seek position inside <see cref="File"/> — Playing only.</summary>
    TimeSpan Offset,
    /// <summary>Wall-clock start of the next film — Gap only, null if none follows.</summary>
    DateTime? NextStart);

/// <summary>What a synced follower does about the moment its leader just stopped on.</summary>
public readonly record struct SyncFollowerDecision(
    SyncFollowerAction Action,
    /// <summary>Seek position to load (Seek), the current position (InSync), or zero.</summary>
    TimeSpan Target);

/// <summary>
/// The pure maths behind the synced chain view: lining several recordings up on
/// one wall-clock grid.
///
/// Everything here works in <b>recording wall-clock</b> time
/// (<c>NvrRecordingFile.Begin/End</c>) and produces an <b>offset</b> into a
/// file by subtracting the file's <c>Begin</c>.
///
/// We never invent footage the camera didn't write, so:
/// <list type="bullet">
///   <item>a channel's <i>own</i> offline gap does not stop the grid — its slot
///         goes black (<see cref="SyncSlotState.Gap"/>) while the others carry on;</item>
///   <item>a channel only goes <see cref="SyncSlotState.Empty"/> when it has no
///         usable footage at all.</item>
/// </list>
/// </summary>
public static class SyncPlaybackPlanner
{
    /// <summary>
    /// Plan one slot at the wall-clock <paramref name="instant"/> from one NVR's
    /// ascending <paramref name="files"/> list.
    /// </summary>
    public static SyncSlotPlan PlanSlot(
        SyncChannelRef channel,
        IReadOnlyList<NvrRecordingFile> files,
        DateTime instant)
    {
        NvrRecordingFile? covering = null;
        DateTime? nextStart = null;
        var valid = 0;

        foreach (var recordingFile in files)
        {
            // Files with zero or negative length are ignored entirely and do not count towards
            // valid, so a list of only such files plans Empty, not Gap.
            if (recordingFile.End <= recordingFile.Begin) continue; // defensive
            valid++;

            // Begin is inclusive and End exclusive, so at a file boundary the next file plays, not
            // the one ending.
            if (recordingFile.Begin <= instant && instant < recordingFile.End)
            {
                // Several should not cover one instant; if they somehow do, the
                // latest-starting one is the freshest picture.
                if (covering == null || recordingFile.Begin > covering.Begin)
                    covering = recordingFile;
            }
            else if (recordingFile.Begin > instant && (nextStart == null || recordingFile.Begin < nextStart))
            {
                // Keeps the earliest Begin after the instant, so the list need not actually be
                // sorted for this to be correct.
                nextStart = recordingFile.Begin;
            }
        }

        if (covering != null)
        {
            // Offset is wall-clock distance into the file, e.g. instant 10:00:30 on a file
            // beginning 10:00:00 gives 30 s.
            return new SyncSlotPlan(channel, SyncSlotState.Playing, covering,
                instant - covering.Begin, null);
        }

        // Gap means the channel has footage somewhere else in time; NextStart stays null if all of
        // it is earlier.
        return valid > 0
            ? new SyncSlotPlan(channel, SyncSlotState.Gap, null, TimeSpan.Zero, nextStart)
            : new SyncSlotPlan(channel, SyncSlotState.Empty, null, TimeSpan.Zero, null);
    }

    /// <summary>
    /// Plan a whole set of slots at one moment — follower order preserved.
    /// <paramref name="channels"/> are (ref, that-NVR's-ascending-files) pairs.
    /// </summary>
    public static IReadOnlyList<SyncSlotPlan> Plan(
        IReadOnlyList<(SyncChannelRef Channel, IReadOnlyList<NvrRecordingFile> Files)> channels,
        DateTime instant)
        => channels.Select(c => PlanSlot(c.Channel, c.Files, instant)).ToList();

    /// <summary>
    /// Map a position inside a file to its wall-clock moment — the cross-NVR
    /// bridge.
    /// </summary>
    public static DateTime WallClock(NvrRecordingFile file, TimeSpan position)
        => file.Begin + position;

    /// <summary>
    /// Pick the follower's offset when the leader reaches a new file (scrub,
    /// next/prev, or a boundary advance — all the same event to us): keep both
    /// slots looking at the same wall-clock moment. Pure and NVR-agnostic —
    /// works whether or not the follower shares the leader's <c>Begin</c>,
    /// because it only ever converts through wall-clock.
    /// </summary>
    /// <param name="leaderWallClock">Leader's current wall-clock moment.</param>
    /// <param name="followerFile">The follower's current film (its own NVR).</param>
    /// <param name="followerPosition">Where the follower is within that film.</param>
    /// <param name="tolerance">Drift the follower is allowed before we re-seek;
    /// default <see cref="DefaultTolerance"/>.</param>
    public static SyncFollowerDecision DecideFollower(
        DateTime leaderWallClock,
        NvrRecordingFile followerFile,
        TimeSpan followerPosition,
        TimeSpan? tolerance = null)
    {
        // The follower's film doesn't span the leader's moment. We never invent
        // footage, so report it rather than seeking to a wrong place.
        if (leaderWallClock < followerFile.Begin || leaderWallClock >= followerFile.End)
            return new SyncFollowerDecision(SyncFollowerAction.OutOfFile, TimeSpan.Zero);

        // For a follower file beginning 12:00:00 and leader at 12:00:05, target is 5 s.
        var target = leaderWallClock - followerFile.Begin;
        // Duration makes drift direction-free: a follower 1 s ahead or behind both exceed the 750
        // ms default.
        var drift = (WallClock(followerFile, followerPosition) - leaderWallClock).Duration();
        // Drift exactly equal to the tolerance counts as in sync; only strictly greater drift
        // seeks.
        return drift > (tolerance ?? DefaultTolerance)
            ? new SyncFollowerDecision(SyncFollowerAction.Seek, target)
            : new SyncFollowerDecision(SyncFollowerAction.InSync, followerPosition);
    }

    /// <summary>Slack before a follower re-seek — below this it drifts; above, it snaps back.</summary>
    public static readonly TimeSpan DefaultTolerance = TimeSpan.FromMilliseconds(750);

    /// <summary>
    /// Parse a comma/space separated channel list from the UI
    /// (e.g. <c>"2,3,5"</c>) into 1-based channel numbers, in the given order,
    /// de-duplicated, capped at <paramref name="max"/>. Bad/empty entries are
    /// skipped. Kept intentionally dumb — it's glue for a list picker, not a
    /// hardened input parser.
    /// </summary>
    public static IReadOnlyList<int> ParseChannelList(string? text, int max)
    {
        var result = new List<int>();
        // A non-positive max returns an empty list instead of collecting everything.
        if (string.IsNullOrWhiteSpace(text) || max <= 0) return result;

        foreach (var token in text.Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // NumberStyles.None rejects signs, spaces and thousands separators, so "-2" or "+2"
            // are skipped; zero is dropped by the positive check.
            if (int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var channel)
                && channel > 0 && !result.Contains(channel))
            {
                result.Add(channel);
                // The cap counts distinct accepted channels, so duplicates and bad tokens do not
                // use it up.
                if (result.Count == max) break;
            }
        }
        return result;
    }

    /// <summary>
    /// Parse a mixed-NVR channel list: comma/space separated tokens, each either
    /// <c>"5"</c> (a channel on <paramref name="defaultNvrId"/>) or
    /// <c>"7:5"</c> (NVR 7 channel 5). De-duplicated, capped at
    /// <paramref name="max"/>, order preserved. Bad tokens are skipped — this is
    /// glue under a list picker, not a hardened input parser.
    /// </summary>
    public static IReadOnlyList<SyncChannelRef> ParseChannelRefList(string? text, int max, int defaultNvrId)
    {
        var result = new List<SyncChannelRef>();
        if (string.IsNullOrWhiteSpace(text) || max <= 0) return result;

        foreach (var token in text.Split(new[] { ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first colon splits, so "7:5:1" leaves "5:1" as the channel part, which
            // fails to parse and is skipped.
            var colon = token.IndexOf(':');
            string channelPart;
            int nvrId;

            if (colon < 0)
            {
                // The default NVR id is not checked for being positive, unlike an explicit one.
                nvrId = defaultNvrId;
                channelPart = token;
            }
            else
            {
                channelPart = token[(colon + 1)..];
                if (!int.TryParse(token[..colon], NumberStyles.None, CultureInfo.InvariantCulture, out nvrId) || nvrId <= 0)
                    continue;
            }

            if (int.TryParse(channelPart, NumberStyles.None, CultureInfo.InvariantCulture, out var channel) && channel > 0)
            {
                var candidate = new SyncChannelRef(nvrId, channel);
                // Duplicates compare by both NVR and channel, so "5" and "7:5" are distinct unless
                // the default NVR is 7.
                if (!result.Contains(candidate))
                {
                    result.Add(candidate);
                    if (result.Count == max) break;
                }
            }
        }
        return result;
    }
}
