/*
 * Stores object detections in a SQLite table and reads them back. Each method opens its own
 * connection from the stored connection string, so no connection stays open between calls.
 * EnsureInstalledAsync must run before inserts or queries so that the table and its camera/time
 * index exist. Times are written as round-trip ISO 8601 text, so recorded_at_utc is filtered and
 * sorted as a string. Both readers use one column order (0 to 10) to rebuild DetectionEvent
 * records, and ListEventTimesAsync and QueryAsync are built on those readers.
 */
using Microsoft.Data.Sqlite;

namespace ZaltaTro.Core.Recording.Detection;

public class DetectionEventStore
{
    /// <summary>
    /// This string is the only state: every call builds a new SqliteConnection from it.
    /// </summary>
    private readonly string _connectionString;

    public DetectionEventStore(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Both statements use IF NOT EXISTS, so repeated calls do not fail on existing objects. They
    /// run as one command. The (camera_id, recorded_at_utc) index matches the per-camera,
    /// time-ordered query.
    /// </summary>
    public async Task EnsureInstalledAsync()
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS detection_events (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                camera_id TEXT NOT NULL,
                segment_path TEXT NOT NULL,
                timestamp_offset_seconds REAL NOT NULL,
                class_name TEXT NOT NULL,
                confidence REAL NOT NULL,
                box_x REAL NOT NULL,
                box_y REAL NOT NULL,
                box_width REAL NOT NULL,
                box_height REAL NOT NULL,
                recorded_at_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_detection_events_camera_time
                ON detection_events (camera_id, recorded_at_utc);
            """;

        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The id column is left out, so AUTOINCREMENT assigns it. The Id on the passed record is never
    /// stored; the pipeline passes 0.
    /// </summary>
    public async Task InsertAsync(DetectionEvent detectionEvent)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO detection_events
                (camera_id, segment_path, timestamp_offset_seconds, class_name, confidence, box_x, box_y, box_width, box_height, recorded_at_utc)
            VALUES
                ($cameraId, $segmentPath, $timestampOffset, $className, $confidence, $boxX, $boxY, $boxWidth, $boxHeight, $recordedAt)
            """;

        command.Parameters.AddWithValue("$cameraId", detectionEvent.CameraId);
        command.Parameters.AddWithValue("$segmentPath", detectionEvent.SegmentPath);
        command.Parameters.AddWithValue("$timestampOffset", detectionEvent.TimestampOffsetSeconds);
        command.Parameters.AddWithValue("$className", detectionEvent.ClassName);
        command.Parameters.AddWithValue("$confidence", detectionEvent.Confidence);
        command.Parameters.AddWithValue("$boxX", detectionEvent.BoxX);
        command.Parameters.AddWithValue("$boxY", detectionEvent.BoxY);
        command.Parameters.AddWithValue("$boxWidth", detectionEvent.BoxWidth);
        command.Parameters.AddWithValue("$boxHeight", detectionEvent.BoxHeight);
        // For a UTC DateTime, the O format gives fixed-width text ending in Z, so string order in
        // SQLite follows time order. A Local value would carry an offset instead of Z.
        command.Parameters.AddWithValue("$recordedAt", detectionEvent.RecordedAtUtc.ToString("O"));

        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns one camera's rows, oldest first. With since, the filter is inclusive (&gt;=) and
    /// compares text, so it follows time order when since is UTC like the stored values.
    /// </summary>
    public async Task<IReadOnlyList<DetectionEvent>> QueryByCameraAsync(string cameraId, DateTime? since = null)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        command.CommandText = since is null
            ? "SELECT id, camera_id, segment_path, timestamp_offset_seconds, class_name, confidence, box_x, box_y, box_width, box_height, recorded_at_utc FROM detection_events WHERE camera_id = $cameraId ORDER BY recorded_at_utc"
            : "SELECT id, camera_id, segment_path, timestamp_offset_seconds, class_name, confidence, box_x, box_y, box_width, box_height, recorded_at_utc FROM detection_events WHERE camera_id = $cameraId AND recorded_at_utc >= $since ORDER BY recorded_at_utc";

        command.Parameters.AddWithValue("$cameraId", cameraId);
        if (since is not null)
        {
            command.Parameters.AddWithValue("$since", since.Value.ToString("O"));
        }

        var results = new List<DetectionEvent>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Reader ordinals must match the SELECT column list. REAL comes back as double and is
            // narrowed to float for confidence and the box fields. DateTime.Parse turns the Z text
            // into local time, and ToUniversalTime converts it back to UTC.
            results.Add(new DetectionEvent(
                Id: reader.GetInt64(0),
                CameraId: reader.GetString(1),
                SegmentPath: reader.GetString(2),
                TimestampOffsetSeconds: reader.GetDouble(3),
                ClassName: reader.GetString(4),
                Confidence: (float)reader.GetDouble(5),
                BoxX: (float)reader.GetDouble(6),
                BoxY: (float)reader.GetDouble(7),
                BoxWidth: (float)reader.GetDouble(8),
                BoxHeight: (float)reader.GetDouble(9),
                RecordedAtUtc: DateTime.Parse(reader.GetString(10)).ToUniversalTime()));
        }

        return results;
    }

    /// <summary>
    /// When each of the camera's detections happened in its footage: the segment's start (from
    /// its file name) plus the detection's offset, in ascending order. A row whose segment name
    /// carries no start time (a live sample) falls back to when it was recorded. Event-first
    /// retention keeps the footage around these instants.
    /// </summary>
    public async Task<IReadOnlyList<DateTime>> ListEventTimesAsync(string cameraId)
    {
        // Worked example: a segment whose name parses to a start of 10:00:00, with an offset of 3
        // seconds, yields 10:00:03. Order() sorts the mixed values, because the storage order by
        // RecordedAtUtc need not match footage time.
        var events = await QueryByCameraAsync(cameraId);
        return events
            .Select(e => EventRetentionPlanner.TryParseSegmentStartUtc(e.SegmentPath, out var segmentStartUtc)
                ? segmentStartUtc.AddSeconds(e.TimestampOffsetSeconds)
                : e.RecordedAtUtc)
            .Order()
            .ToList();
    }

    /// <summary>The newest rows across all cameras, as <see cref="QueryRecentAsync"/> reads them.</summary>
    public Task<IReadOnlyList<DetectionEvent>> QueryAsync(DetectionEventQuery query) =>
        QueryRecentAsync(limit: query.Limit);

    /// <summary>
    /// Returns rows from every camera, newest first, at most limit of them. When since is given, it
    /// is an inclusive text lower bound, as in QueryByCameraAsync. In SQLite a negative LIMIT means
    /// no limit.
    /// </summary>
    public async Task<IReadOnlyList<DetectionEvent>> QueryRecentAsync(DateTime? since = null, int limit = 200)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var command = connection.CreateCommand();
        command.CommandText = since is null
            ? "SELECT id, camera_id, segment_path, timestamp_offset_seconds, class_name, confidence, box_x, box_y, box_width, box_height, recorded_at_utc FROM detection_events ORDER BY recorded_at_utc DESC LIMIT $limit"
            : "SELECT id, camera_id, segment_path, timestamp_offset_seconds, class_name, confidence, box_x, box_y, box_width, box_height, recorded_at_utc FROM detection_events WHERE recorded_at_utc >= $since ORDER BY recorded_at_utc DESC LIMIT $limit";

        command.Parameters.AddWithValue("$limit", limit);
        if (since is not null)
        {
            command.Parameters.AddWithValue("$since", since.Value.ToString("O"));
        }

        var results = new List<DetectionEvent>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            results.Add(new DetectionEvent(
                Id: reader.GetInt64(0),
                CameraId: reader.GetString(1),
                SegmentPath: reader.GetString(2),
                TimestampOffsetSeconds: reader.GetDouble(3),
                ClassName: reader.GetString(4),
                Confidence: (float)reader.GetDouble(5),
                BoxX: (float)reader.GetDouble(6),
                BoxY: (float)reader.GetDouble(7),
                BoxWidth: (float)reader.GetDouble(8),
                BoxHeight: (float)reader.GetDouble(9),
                RecordedAtUtc: DateTime.Parse(reader.GetString(10)).ToUniversalTime()));
        }

        return results;
    }
}

/// <summary>A query of the newest detection events: at most <see cref="Limit"/> rows.</summary>
public sealed record DetectionEventQuery
{
    public int Limit { get; init; } = 200;
}
