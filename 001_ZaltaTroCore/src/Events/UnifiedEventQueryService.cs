/*
 * Collects events from up to three sources (an AI events client, an alarm client and a local
 * detections delegate), converts each item to a UnifiedEvent, filters the merged list with Matches
 * and sorts it newest first. A source that is requested but null, or that throws, adds a message
 * prefixed with its name to the error list, and the other sources still run. AI and alarm
 * timestamps are parsed from text as UTC. Local detection times come from the segment file name
 * plus an offset, falling back to RecordedAtUtc.
 */
using System.Globalization;
using System.IO;
using ZaltaTro.Core.Automation;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Recording.Detection;

namespace ZaltaTro.Core.Events;

public record UnifiedEventQueryResult(
    IReadOnlyList<UnifiedEvent> Events,
    IReadOnlyList<string> SourceErrors);

/// Merge AI detection events, fleet alarms and locally recorded detections into
/// one searchable, time-ordered event stream. Local detections are provided by a
/// delegate so no recording UI state leaks into this service.
public class UnifiedEventQueryService
{
    /// <summary>
    /// Each source is optional. A null one is reported as "not available" only when the query asks
    /// for it.
    /// </summary>
    private readonly IAiEventsClient? _aiEventsClient;
    private readonly IAlarmClient? _alarmClient;
    private readonly Func<Task<IReadOnlyList<DetectionEvent>>>? _localDetectionsProvider;

    public UnifiedEventQueryService(IAiEventsClient? aiEventsClient, IAlarmClient? alarmClient,
        Func<Task<IReadOnlyList<DetectionEvent>>>? localDetectionsProvider)
    {
        _aiEventsClient = aiEventsClient;
        _alarmClient = alarmClient;
        _localDetectionsProvider = localDetectionsProvider;
    }

    /// <summary>
    /// Sources are awaited one after another. perSourceLimit goes to the AI and alarm clients,
    /// hours only to the AI client, and the local provider's list is taken as returned.
    /// </summary>
    public async Task<UnifiedEventQueryResult> QueryAsync(UnifiedEventFilter filter,
        bool includeAi = true, bool includeAlarms = true, bool includeLocal = true,
        double hours = 24, int perSourceLimit = 200)
    {
        var events = new List<UnifiedEvent>();
        var errors = new List<string>();

        if (includeAi)
        {
            if (_aiEventsClient is null)
            {
                errors.Add("ai: not available in this session");
            }
            else
            {
                // On an exception only the message is kept, and events already gathered from
                // earlier sources stay in the result.
                try
                {
                    var aiEvents = await _aiEventsClient.GetEventsAsync(limit: perSourceLimit, hours: hours);
                    events.AddRange(aiEvents.Select(FromAiEvent));
                }
                catch (Exception ex) { errors.Add($"ai: {ex.Message}"); }
            }
        }

        if (includeAlarms)
        {
            if (_alarmClient is null)
            {
                errors.Add("alarm: not available in this session");
            }
            else
            {
                try
                {
                    var alarms = await _alarmClient.GetAlertsAsync(limit: perSourceLimit, cleared: true);
                    events.AddRange(alarms.Select(FromAlarm));
                }
                catch (Exception ex) { errors.Add($"alarm: {ex.Message}"); }
            }
        }

        if (includeLocal)
        {
            if (_localDetectionsProvider is null)
            {
                errors.Add("local: not available in this session");
            }
            else
            {
                try
                {
                    var detections = await _localDetectionsProvider();
                    events.AddRange(detections.Select(FromDetection));
                }
                catch (Exception ex) { errors.Add($"local: {ex.Message}"); }
            }
        }

        // Filtering runs after all sources are merged. Sorting on HasValue descending puts
        // timestamped events first, newest to oldest, and events without a parsed timestamp last.
        var filtered = events
            .Where(e => Matches(e, filter))
            .OrderByDescending(e => e.TimestampUtc.HasValue)
            .ThenByDescending(e => e.TimestampUtc ?? DateTime.MinValue)
            .ToList();

        return new UnifiedEventQueryResult(filtered, errors);
    }

    /// <summary>
    /// The AI message falls back from Detail to Label to empty. The raw CreatedAt text is kept
    /// alongside the parsed value.
    /// </summary>
    public static UnifiedEvent FromAiEvent(AiEvent aiEvent) =>
        new("ai", aiEvent.DeviceId, aiEvent.DeviceName, null, aiEvent.EventType,
            aiEvent.Detail ?? aiEvent.Label ?? string.Empty,
            ParseTimestampUtc(aiEvent.CreatedAt), aiEvent.CreatedAt ?? string.Empty);

    public static UnifiedEvent FromAlarm(AlarmEntry alarm) =>
        new("alarm", alarm.DeviceId, alarm.DeviceName, alarm.DeviceIp, alarm.AlarmType,
            alarm.Message, ParseTimestampUtc(alarm.CreatedAt), alarm.CreatedAt);

    public static UnifiedEvent FromDetection(DetectionEvent detection)
    {
        DateTime segmentStartUtc;
        // The segment start plus the offset gives the detection time. For example, an offset of
        // 12.5 lands 12.5 seconds after the start parsed from the file name.
        var timestampUtc = TryParseSegmentStartUtc(detection.SegmentPath, out segmentStartUtc)
            ? (DateTime?)segmentStartUtc.AddSeconds(detection.TimestampOffsetSeconds)
            : detection.RecordedAtUtc;

        // Local events have no device id or IP. The camera id fills the device name, so a device
        // text filter matches it only by name substring.
        return new UnifiedEvent("local", null, detection.CameraId, null, detection.ClassName,
            $"confidence {detection.Confidence:0.00} in {Path.GetFileName(detection.SegmentPath)}",
            timestampUtc, detection.RecordedAtUtc.ToString("o"));
    }

    /// Segment files are named `{cameraId}_{yyyyMMdd_HHmmss}.mp4`.
    internal static bool TryParseSegmentStartUtc(string fileNameOrPath, out DateTime startUtc)
    {
        // Only the last two underscore-separated parts are parsed, so camera ids may contain
        // underscores. For example, in "x_y_z" lastUnderscore is 3, timePartEnd is 1 and the stamp
        // is "y_z". A name without an underscore, or whose only underscore is first, returns
        // false.
        startUtc = default;
        var name = Path.GetFileNameWithoutExtension(fileNameOrPath);
        var lastUnderscore = name.LastIndexOf('_');
        if (lastUnderscore <= 0)
        {
            return false;
        }

        var timePartEnd = name.LastIndexOf('_', lastUnderscore - 1);
        if (timePartEnd < 0)
        {
            return false;
        }

        var stamp = name[(timePartEnd + 1)..];
        // The stamp is read as local time and converted to UTC.
        return DateTime.TryParseExact(stamp, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out startUtc);
    }

    /// <summary>
    /// All filter parts that are set must pass. Within the device text, an exact id match or a
    /// case-insensitive name or IP substring match is enough.
    /// </summary>
    public static bool Matches(UnifiedEvent unifiedEvent, UnifiedEventFilter filter)
    {
        if (!string.IsNullOrWhiteSpace(filter.DeviceText))
        {
            var needle = filter.DeviceText.Trim();
            var byId = unifiedEvent.DeviceId.HasValue
                && unifiedEvent.DeviceId.Value.ToString(CultureInfo.InvariantCulture) == needle;
            var byName = unifiedEvent.DeviceName?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true;
            var byIp = unifiedEvent.DeviceIp?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true;
            if (!byId && !byName && !byIp)
            {
                return false;
            }
        }

        if (!string.IsNullOrWhiteSpace(filter.TypeText)
            && !unifiedEvent.EventType.Contains(filter.TypeText.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // An event without a timestamp is never excluded by SinceUtc.
        if (filter.SinceUtc.HasValue && unifiedEvent.TimestampUtc.HasValue
            && unifiedEvent.TimestampUtc.Value < filter.SinceUtc.Value)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Text without an offset is taken as UTC, text with an offset is converted to UTC, and the
    /// result is marked Utc. Blank or unparseable text gives null, which sorts last in QueryAsync.
    /// </summary>
    public static DateTime? ParseTimestampUtc(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        return DateTime.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
            : null;
    }
}
