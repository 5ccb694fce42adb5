using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// One day of a camera's weekly record plan.
/// </summary>
/// <param name="Id">
/// 1=Monday .. 7=Sunday, <b>8=Holiday</b>.
/// </param>
public sealed record NvrWeekPlanDay(
    int Id,
    IReadOnlyList<NvrWeekPlanSegment> Segments);

/// <summary>
/// A camera's weekly record plan.
/// </summary>
public sealed record NvrWeekPlan(
    bool? Enabled,
    IReadOnlyList<NvrWeekPlanDay> Days);

/// <summary>
/// Parsing, validation, and serialization for <see cref="NvrWeekPlan"/>.
///
/// <para>
/// <b>Conventions.</b> Times are parsed into minutes since midnight and formatted
/// back as <c>hh:mm:ss</c>; a time with seconds is accepted but the seconds do not
/// round-trip. <c>24:00:00</c> is the only legal use of hour 24 (end of day).
/// </para>
/// </summary>
public static class NvrWeekPlanCodec
{
    /// <summary>Minutes in a day; the value of <c>24:00:00</c>.</summary>
    public const int EndOfDayMinutes = 24 * 60;

    /// <summary>The most segments a single day may carry.</summary>
    public const int MaxSegmentsPerDay = 8;

    /// <summary>Seven weekdays plus the Holiday pseudo-day.</summary>
    public const int ExpectedDayCount = 8;

    /// <param name="text">wall-clock text in <c>hh:mm:ss</c></param>
    /// <param name="minutes">minutes since midnight, which may be 1440</param>
    /// <param name="hadSeconds">true when the text carried non-zero seconds; they are not preserved</param>
    public static bool TryParseClock(string? text, out int minutes, out bool hadSeconds)
    {
        minutes = 0;
        hadSeconds = false;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        // Split on ':' so both hh:mm and hh:mm:ss are accepted; anything with fewer than two or
        // more than three parts fails. Example: "07:30" gives 450 minutes.
        string[] parts = text.Split(':');
        if (parts.Length is < 2 or > 3)
        {
            return false;
        }
        if (!int.TryParse(parts[0], out int hours)
            || !int.TryParse(parts[1], out int mins))
        {
            return false;
        }
        int seconds = 0;
        if (parts.Length == 3 && !int.TryParse(parts[2], out seconds))
        {
            return false;
        }
        if (hours < 0 || mins < 0 || mins > 59 || seconds < 0 || seconds > 59)
        {
            return false;
        }
        if (hours > 24)
        {
            return false;
        }
        // Hour 24 stands only for the end of the day, so 24:00:00 maps to 1440 and 24:00:01 or
        // 24:30 is rejected.
        if (hours == 24 && (mins != 0 || seconds != 0))
        {
            return false;
        }

        // Seconds are checked and reported but left out of the result, so "08:15:30" gives 495,
        // the same as "08:15:00".
        hadSeconds = seconds != 0;
        minutes = hours * 60 + mins;
        return true;
    }

    /// <summary>
    /// Format minutes-since-midnight as <c>hh:mm:ss</c>.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="minutes"/> is negative or greater than 1440</exception>
    public static string FormatClock(int minutes)
    {
        if (minutes is < 0 or > EndOfDayMinutes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(minutes), minutes, $"expected 0..{EndOfDayMinutes}");
        }
        return $"{minutes / 60:D2}:{minutes % 60:D2}:00";
    }

    /// <summary>
    /// Parse a <c>WeekPlan</c> object.
    /// </summary>
    /// <param name="raw">the <c>WeekPlan</c> object, or absent when the channel has no record plan</param>
    /// <param name="plan">the parsed plan, or <c>null</c> on failure</param>
    /// <param name="error">a human-readable reason, or <c>null</c> on success or when <paramref name="raw"/> is absent</param>
    public static bool TryParse(JsonElement? raw, out NvrWeekPlan? plan, out string? error)
    {
        plan = null;
        error = null;

        // An absent or JSON null WeekPlan returns false with no error, which tells a channel with
        // no plan apart from a malformed one.
        if (raw is not { } root
            || root.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return false;
        }
        if (root.ValueKind != JsonValueKind.Object)
        {
            error = $"WeekPlan is {root.ValueKind}, expected an object";
            return false;
        }

        // An Enabled property is optional; accept it as a number or a boolean.
        bool? enabled = null;
        // An Enabled value of any other kind is ignored and leaves Enabled null, so Patch will not
        // write it back.
        if (root.TryGetProperty("Enabled", out JsonElement enabledEl))
        {
            if (enabledEl.ValueKind == JsonValueKind.Number && enabledEl.TryGetInt32(out int e))
            {
                enabled = e != 0;
            }
            else if (enabledEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                enabled = enabledEl.GetBoolean();
            }
        }

        if (!root.TryGetProperty("Days", out JsonElement daysEl) || daysEl.ValueKind != JsonValueKind.Array)
        {
            error = "WeekPlan has no 'Days' array";
            return false;
        }

        var days = new List<NvrWeekPlanDay>();
        int dayIndex = -1;
        foreach (JsonElement dayEl in daysEl.EnumerateArray())
        {
            dayIndex++;
            if (dayEl.ValueKind != JsonValueKind.Object)
            {
                error = $"Days[{dayIndex}] is {dayEl.ValueKind}, expected an object";
                return false;
            }
            if (!dayEl.TryGetProperty("ID", out JsonElement idEl)
                || idEl.ValueKind != JsonValueKind.Number || !idEl.TryGetInt32(out int id))
            {
                error = $"Days[{dayIndex}] has no integer 'ID'";
                return false;
            }

            var segments = new List<NvrWeekPlanSegment>();
            // A day with no TimeSectionInfos array is kept with zero segments rather than
            // rejected.
            if (dayEl.TryGetProperty("TimeSectionInfos", out JsonElement infos)
                && infos.ValueKind == JsonValueKind.Array)
            {
                int segIndex = -1;
                foreach (JsonElement segEl in infos.EnumerateArray())
                {
                    segIndex++;
                    if (segEl.ValueKind != JsonValueKind.Object)
                    {
                        error = $"Days[{dayIndex}].TimeSectionInfos[{segIndex}] is {segEl.ValueKind}, expected an object";
                        return false;
                    }

                    string? beginText = segEl.TryGetProperty("Begin", out JsonElement b)
                        && b.ValueKind == JsonValueKind.String ? b.GetString() : null;
                    string? endText = segEl.TryGetProperty("End", out JsonElement en)
                        && en.ValueKind == JsonValueKind.String ? en.GetString() : null;

                    // Any time text that TryParseClock rejects, including a missing Begin or End,
                    // fails the whole parse and returns no partial plan.
                    if (!TryParseClock(beginText, out int begin, out _))
                    {
                        error = $"Days[{dayIndex}].TimeSectionInfos[{segIndex}].Begin is not hh:mm:ss ({beginText ?? "<missing>"})";
                        return false;
                    }
                    if (!TryParseClock(endText, out int end, out _))
                    {
                        error = $"Days[{dayIndex}].TimeSectionInfos[{segIndex}].End is not hh:mm:ss ({endText ?? "<missing>"})";
                        return false;
                    }

                    // int.MinValue marks a missing or non-integer ArmingType, so a device that
                    // really sends int.MinValue is also rejected here.
                    int armingType = segEl.TryGetProperty("ArmingType", out JsonElement atEl)
                        && atEl.ValueKind == JsonValueKind.Number && atEl.TryGetInt32(out int at)
                            ? at
                            : int.MinValue;
                    if (armingType == int.MinValue)
                    {
                        error = $"Days[{dayIndex}].TimeSectionInfos[{segIndex}] has no integer 'ArmingType'";
                        return false;
                    }

                    segments.Add(new NvrWeekPlanSegment(begin, end, armingType));
                }
            }

            // Day IDs are not checked for range or duplicates here; Validate reports the range,
            // and Patch's ToDictionary throws on a duplicate ID.
            days.Add(new NvrWeekPlanDay(id, segments));
        }

        plan = new NvrWeekPlan(enabled, days);
        return true;
    }

    // Arming types that Validate accepts.
    private static readonly int[] KnownArmingTypes = { 0, 1, 2, 3, 4, 5, 10 };

    /// <summary>
    /// Check a plan against the device's rules without writing anything.
    /// </summary>
    /// <returns>an empty list when the plan is acceptable, otherwise one reason per violation</returns>
    /// <remarks>
    /// A segment must lie within the day, end after it begins, use a known arming
    /// type and not overlap another segment of the same day.
    /// </remarks>
    public static IReadOnlyList<string> Validate(NvrWeekPlan plan)
    {
        var problems = new List<string>();

        foreach (NvrWeekPlanDay day in plan.Days)
        {
            if (day.Id is < 1 or > ExpectedDayCount)
            {
                problems.Add($"day ID {day.Id} is outside 1..{ExpectedDayCount} (1=Mon .. 7=Sun, 8=Holiday)");
            }
            if (day.Segments.Count > MaxSegmentsPerDay)
            {
                problems.Add($"day {day.Id} has {day.Segments.Count} segments, device maximum is {MaxSegmentsPerDay}");
            }

            foreach (NvrWeekPlanSegment seg in day.Segments)
            {
                // An out-of-range segment skips the end-after-begin test, so a bad time gives one
                // problem, not two.
                if (seg.BeginMinutes is < 0 or > EndOfDayMinutes
                    || seg.EndMinutes is < 0 or > EndOfDayMinutes)
                {
                    problems.Add($"day {day.Id}: time outside 00:00:00..24:00:00");
                }
                else if (seg.EndMinutes <= seg.BeginMinutes)
                {
                    // FormatClock is only reached here after the range check above, so it cannot
                    // throw.
                    problems.Add($"day {day.Id}: {FormatClock(seg.BeginMinutes)}-{FormatClock(seg.EndMinutes)} does not end after it begins");
                }

                if (Array.IndexOf(KnownArmingTypes, seg.ArmingType) < 0)
                {
                    problems.Add($"day {day.Id}: ArmingType {seg.ArmingType} is not one of {string.Join("/", KnownArmingTypes)}");
                }
            }

            // Overlaps are checked among well-formed segments in time order.
            var accepted = day.Segments
                .Where(s => s.EndMinutes > s.BeginMinutes && s.BeginMinutes >= 0 && s.EndMinutes <= EndOfDayMinutes)
                .OrderBy(s => s.BeginMinutes)
                .ToList();
            for (int i = 1; i < accepted.Count; i++)
            {
                if (accepted[i].BeginMinutes < accepted[i - 1].EndMinutes)
                {
                    problems.Add(
                        $"day {day.Id}: {FormatClock(accepted[i - 1].BeginMinutes)}-{FormatClock(accepted[i - 1].EndMinutes)} " +
                        $"overlaps {FormatClock(accepted[i].BeginMinutes)}-{FormatClock(accepted[i].EndMinutes)}");
                }
            }
        }

        return problems;
    }

    /// <summary>
    /// Rebuild a <c>WeekPlan</c> object from an edited <see cref="NvrWeekPlan"/>,
    /// keeping every key the edit form does not model.
    /// </summary>
    /// <remarks>
    /// Each segment object is cloned from the original segment at the same position,
    /// so keys other than <c>Begin</c>, <c>End</c> and <c>ArmingType</c> survive.
    /// Original segments beyond the edited count are dropped.
    /// </remarks>
    public static JsonElement Patch(JsonElement original, NvrWeekPlan edited)
    {
        // The original is re-parsed into a mutable node tree so any key this code does not set
        // comes through unchanged.
        JsonObject root = JsonNode.Parse(original.GetRawText())?.AsObject()
            ?? throw new ArgumentException("original WeekPlan is not a JSON object", nameof(original));

        if (edited.Enabled is { } enabled)
        {
            // Enabled is written as 1 or 0 whatever form it had in the original; when it is null
            // the original value is left untouched.
            root["Enabled"] = enabled ? 1 : 0;
        }

        if (root["Days"] is JsonArray days)
        {
            // ToDictionary throws on duplicate day IDs in the edit, so the plan must hold each ID
            // once.
            var byId = edited.Days.ToDictionary(d => d.Id);
            foreach (JsonObject dayObj in days.OfType<JsonObject>())
            {
                // Original days with no integer ID, or not present in the edit, keep their
                // segments as they are.
                if (dayObj["ID"]?.GetValue<int>() is not { } id || !byId.TryGetValue(id, out NvrWeekPlanDay? day))
                {
                    continue;
                }

                var infos = dayObj["TimeSectionInfos"] as JsonArray;
                var rebuilt = new JsonArray();
                for (int i = 0; i < day.Segments.Count; i++)
                {
                    NvrWeekPlanSegment seg = day.Segments[i];
                    // Clones the original segment at the same index so its other keys carry over;
                    // past the original count a new, bare object is made.
                    JsonObject segObj = infos is not null && i < infos.Count && infos[i] is JsonObject existing
                        ? (JsonObject)existing.DeepClone()
                        : new JsonObject();
                    // FormatClock throws on times outside 0..1440, so an edit should pass Validate
                    // first.
                    segObj["Begin"] = FormatClock(seg.BeginMinutes);
                    segObj["End"] = FormatClock(seg.EndMinutes);
                    segObj["ArmingType"] = seg.ArmingType;
                    rebuilt.Add(segObj);
                }
                dayObj["TimeSectionInfos"] = rebuilt;
                // Num is kept equal to the rebuilt segment count so the count and the array agree.
                dayObj["Num"] = day.Segments.Count;
            }
            // The top-level Num follows the number of day objects in the original array, not the
            // number of days in the edit.
            root["Num"] = days.Count;
        }

        using JsonDocument doc = JsonDocument.Parse(root.ToJsonString());
        return doc.RootElement.Clone();
    }
}
