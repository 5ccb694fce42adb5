/*
 * Stores and searches clip bookmarks in SQLite and renders them as CSV. Each BookmarkStore method
 * opens its own connection from the stored connection string and disposes it before returning, so
 * calls share no open state. EnsureInstalledAsync creates the table and indexes that the other
 * methods rely on, so it has to run first. AddAsync writes a row and returns its id. SearchAsync
 * reads rows back as Bookmark records, newest first, and BookmarkCsv.Build turns such a list into
 * CSV text.
 */
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace ZaltaTro.Core.Recording.Bookmarks;

/// <summary>
/// Persists clip bookmarks (recording-review marks) in one SQLite table.
/// </summary>
public class BookmarkStore
{
    private readonly string _connectionString;

    public BookmarkStore(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// IF NOT EXISTS makes repeat calls harmless, and the two indexes cover the clip_path filter
    /// and created_at_utc sort that SearchAsync uses.
    /// </summary>
    public async Task EnsureInstalledAsync()
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS clip_bookmarks (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                clip_path TEXT NOT NULL,
                camera_id TEXT NULL,
                offset_seconds REAL NOT NULL,
                label TEXT NOT NULL,
                note TEXT NOT NULL,
                created_at_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_clip_bookmarks_clip
                ON clip_bookmarks (clip_path);
            CREATE INDEX IF NOT EXISTS idx_clip_bookmarks_created
                ON clip_bookmarks (created_at_utc);
            """;
        await command.ExecuteNonQueryAsync();
    }

    public async Task<long> AddAsync(string clipPath, string? cameraId, double offsetSeconds, string label, string note)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO clip_bookmarks (clip_path, camera_id, offset_seconds, label, note, created_at_utc)
            VALUES ($clip, $camera, $offset, $label, $note, $created);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$clip", clipPath);
        // A null camera id is bound as DBNull, so the column holds SQL NULL, which SearchAsync
        // maps back to null through IsDBNull.
        command.Parameters.AddWithValue("$camera", (object?)cameraId ?? DBNull.Value);
        command.Parameters.AddWithValue("$offset", offsetSeconds);
        command.Parameters.AddWithValue("$label", label);
        command.Parameters.AddWithValue("$note", note);
        // The UTC round-trip string has a fixed width and ends in Z, so sorting the text column
        // orders rows by time, and SearchAsync parses it back with RoundtripKind.
        command.Parameters.AddWithValue("$created", DateTime.UtcNow.ToString("o"));
        // The SELECT in the same batch on the same connection yields the new row's id, which is
        // converted to long.
        var result = await command.ExecuteScalarAsync();
        return Convert.ToInt64(result, CultureInfo.InvariantCulture);
    }

    public async Task DeleteAsync(long id)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM clip_bookmarks WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        await command.ExecuteNonQueryAsync();
    }

    public async Task<IReadOnlyList<Bookmark>> SearchAsync(string? text = null, string? clipPath = null, int limit = 500)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();

        var clauses = new List<string>();
        if (!string.IsNullOrWhiteSpace(text))
        {
            clauses.Add("(label LIKE $pattern ESCAPE '\\' OR note LIKE $pattern ESCAPE '\\' OR clip_path LIKE $pattern ESCAPE '\\')");
            // Backslashes are doubled first so the escapes added afterwards are not doubled again.
            // For example, 50%_a becomes 50\%\_a and the pattern %50\%\_a%, which matches those
            // characters literally.
            var escaped = text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
            command.Parameters.AddWithValue("$pattern", "%" + escaped + "%");
        }
        if (!string.IsNullOrEmpty(clipPath))
        {
            clauses.Add("clip_path = $clip");
            command.Parameters.AddWithValue("$clip", clipPath);
        }
        // With no filters the WHERE is empty, and every row is eligible up to the limit.
        var where = clauses.Count > 0 ? "WHERE " + string.Join(" AND ", clauses) : string.Empty;
        // Ties on created_at_utc fall back to id descending, so rows saved in the same instant
        // still come back in a fixed order.
        command.CommandText =
            $"""
            SELECT id, clip_path, camera_id, offset_seconds, label, note, created_at_utc
            FROM clip_bookmarks
            {where}
            ORDER BY created_at_utc DESC, id DESC
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$limit", limit);

        var results = new List<Bookmark>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            results.Add(new Bookmark(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.IsDBNull(2) ? null : reader.GetString(2),
                reader.GetDouble(3),
                reader.GetString(4),
                reader.GetString(5),
                DateTime.Parse(reader.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)));
        }
        return results;
    }
}

/// <summary>
/// Writes a header, then one line per bookmark. Text fields are always quoted, while the id and
/// offset are written bare.
/// </summary>
public static class BookmarkCsv
{
    public static string Build(IReadOnlyList<Bookmark> bookmarks)
    {
        var sb = new StringBuilder();
        sb.AppendLine("id,created_utc,camera,clip,offset_seconds,label,note");
        foreach (var b in bookmarks)
        {
            sb.Append(b.Id).Append(',')
              .Append(Quote(b.CreatedAtUtc.ToString("o"))).Append(',')
              .Append(Quote(b.CameraId ?? string.Empty)).Append(',')
              .Append(Quote(b.ClipPath)).Append(',')
              .Append(b.OffsetSeconds.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
              .Append(Quote(b.Label)).Append(',')
              .Append(Quote(b.Note))
              .AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Inner quotes are doubled, as CSV requires. For example, say "hi" becomes "say ""hi""".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
}
