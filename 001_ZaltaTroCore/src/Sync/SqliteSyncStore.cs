/*
 * Keeps a local sync queue and an activity log in one SQLite file, and opens a new connection for
 * every operation. The constructor creates the directory, builds a connection string that allows
 * creating the file, and creates the tables before any other method can run. Queue rows move
 * between status strings by client item id. Enqueue upserts a row, MarkFailed adds one to its
 * retry count, Retry sets it back to pending, MarkSynced records the time and Dismiss sets it
 * aside. Activity entries are upserted and read back oldest first, in batches, by a 0/1 synced
 * flag. Timestamps are stored as round-trip text and parsed back with their kind kept.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Globalization;

namespace ZaltaTro.Core.Sync;

/// <summary>
/// SQLite-backed implementation of <see cref="ISyncStore"/>.
/// Stores sync queue items and activity log entries in a local database.
/// </summary>
public class SqliteSyncStore : ISyncStore
{
    /// <summary>
    /// These are the values of sync_queue.status. GetPendingAsync treats pending and failed rows as
    /// due. No query in this class returns synced or dismissed rows.
    /// </summary>
    private const string StatusPending = "pending";
    private const string StatusFailed = "failed";
    private const string StatusSynced = "synced";
    private const string StatusDismissed = "dismissed";

    /// <summary>
    /// Built once in the constructor. Each method opens and disposes its own connection from it, so
    /// no connection is shared between calls.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Initializes the store with the default database file under the user data location.
    /// </summary>
    public SqliteSyncStore() : this(DefaultDbPath())
    {
    }

    /// <summary>
    /// Initializes the store with a specific database file path, creating its directory if needed.
    /// </summary>
    public SqliteSyncStore(string dbPath)
    {
        // GetDirectoryName returns an empty string for a bare file name, so no directory is
        // created and the file is opened relative to the working directory.
        var directory = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // ReadWriteCreate makes SQLite create the database file when it does not exist yet.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString();

        // Every method assumes these tables exist. The CREATE ... IF NOT EXISTS statements make
        // repeated construction over the same file harmless.
        InitializeSchema();
    }

    private static string DefaultDbPath()
        => Storage.UserDataPaths.Combine("companion.db");

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private void InitializeSchema()
    {
        using var connection = OpenConnection();

        using (var walCommand = connection.CreateCommand())
        {
            // WAL journal mode is stored in the database file itself. It lets readers continue
            // while a write is in progress.
            walCommand.CommandText = "PRAGMA journal_mode=WAL;";
            walCommand.ExecuteNonQuery();
        }

        using (var schemaCommand = connection.CreateCommand())
        {
            // client_item_id is the primary key, which the upsert in EnqueueAsync relies on. The
            // composite index matches the item_type and status filter in GetPendingAsync.
            schemaCommand.CommandText = @"
CREATE TABLE IF NOT EXISTS sync_queue (
    client_item_id TEXT PRIMARY KEY,
    item_type TEXT NOT NULL,
    payload_json TEXT NOT NULL,
    status TEXT NOT NULL,
    created_at TEXT NOT NULL,
    synced_at TEXT NULL,
    retry_count INTEGER NOT NULL DEFAULT 0,
    last_error TEXT NULL
);
CREATE INDEX IF NOT EXISTS ix_sync_queue_item_type_status
    ON sync_queue (item_type, status);";
            schemaCommand.ExecuteNonQuery();
        }

        using var activityCommand = connection.CreateCommand();
        // synced holds 0 or 1 rather than a boolean. Its index serves the synced = 0 filter in
        // GetUnsyncedActivityAsync.
        activityCommand.CommandText = @"
CREATE TABLE IF NOT EXISTS activity_log (
    client_item_id TEXT PRIMARY KEY,
    event_type TEXT NOT NULL,
    detail_json TEXT NOT NULL,
    occurred_at TEXT NOT NULL,
    synced INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_activity_log_synced
    ON activity_log (synced);";
        activityCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// On a conflict the upsert overwrites every column, including status, retry_count and
    /// last_error. Enqueueing an existing id therefore replaces its whole history with the values
    /// the item carries.
    /// </summary>
    public async Task EnqueueAsync(SyncQueueItem item)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO sync_queue
    (client_item_id, item_type, payload_json, status, created_at, synced_at, retry_count, last_error)
VALUES
    ($clientItemId, $itemType, $payloadJson, $status, $createdAt, $syncedAt, $retryCount, $lastError)
ON CONFLICT(client_item_id) DO UPDATE SET
    item_type = excluded.item_type,
    payload_json = excluded.payload_json,
    status = excluded.status,
    created_at = excluded.created_at,
    synced_at = excluded.synced_at,
    retry_count = excluded.retry_count,
    last_error = excluded.last_error;";
        cmd.Parameters.AddWithValue("$clientItemId", item.ClientItemId.ToString());
        cmd.Parameters.AddWithValue("$itemType", item.ItemType);
        cmd.Parameters.AddWithValue("$payloadJson", item.PayloadJson);
        cmd.Parameters.AddWithValue("$status", item.Status);
        // ORDER BY created_at compares these strings as text. That matches time order only while
        // all stored values share the same DateTimeKind, because the suffix differs per kind: Z,
        // an offset, or nothing.
        cmd.Parameters.AddWithValue("$createdAt", item.CreatedAt.ToString("O"));
        // A null SyncedAt is sent as DBNull so the column holds SQL NULL. ReadSyncQueueItem maps
        // that back to null.
        cmd.Parameters.AddWithValue("$syncedAt", item.SyncedAt?.ToString("O") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$retryCount", item.RetryCount);
        cmd.Parameters.AddWithValue("$lastError", item.LastError ?? (object)DBNull.Value);

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns both pending and failed rows of one type, oldest first, whatever their retry count.
    /// An item marked failed is therefore offered again on the next call.
    /// </summary>
    public async Task<IReadOnlyList<SyncQueueItem>> GetPendingAsync(string itemType)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"SELECT client_item_id, item_type, payload_json, status, created_at, synced_at, retry_count, last_error
FROM sync_queue
WHERE item_type = $itemType AND status IN ($statusPending, $statusFailed)
ORDER BY created_at ASC;";
        cmd.Parameters.AddWithValue("$itemType", itemType);
        cmd.Parameters.AddWithValue("$statusPending", StatusPending);
        cmd.Parameters.AddWithValue("$statusFailed", StatusFailed);

        var results = new List<SyncQueueItem>();
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            results.Add(ReadSyncQueueItem(reader));
        }

        return results;
    }

    /// <summary>
    /// Returns the distinct item types that currently have items in the pending queue.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetPendingItemTypesAsync()
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"SELECT DISTINCT item_type
FROM sync_queue
WHERE status = $status;";
        // Only pending rows count here, unlike GetPendingAsync. A type whose rows are all failed
        // is not listed.
        cmd.Parameters.AddWithValue("$status", StatusPending);

        var results = new List<string>();
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            results.Add(reader.GetString(0));
        }

        return results;
    }

    /// <summary>
    /// An unknown id matches no row, and the update affects nothing without raising an error.
    /// </summary>
    public async Task MarkSyncedAsync(Guid clientItemId)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"UPDATE sync_queue
SET status = $status, synced_at = $syncedAt
WHERE client_item_id = $clientItemId;";
        cmd.Parameters.AddWithValue("$status", StatusSynced);
        // UtcNow in "O" format ends in Z. Parsing with RoundtripKind later gives back a DateTime
        // of kind Utc.
        cmd.Parameters.AddWithValue("$syncedAt", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$clientItemId", clientItemId.ToString());

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// retry_count is incremented inside SQL rather than from a value read earlier, so a row at 2
    /// becomes 3. Status failed keeps the row visible to GetPendingAsync.
    /// </summary>
    public async Task MarkFailedAsync(Guid clientItemId, string error)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"UPDATE sync_queue
SET status = $status, retry_count = retry_count + 1, last_error = $lastError
WHERE client_item_id = $clientItemId;";
        cmd.Parameters.AddWithValue("$status", StatusFailed);
        cmd.Parameters.AddWithValue("$lastError", error);
        cmd.Parameters.AddWithValue("$clientItemId", clientItemId.ToString());

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The threshold is inclusive. With 3, rows whose retry_count is 3 or more are returned; with
    /// 0, every failed row is returned.
    /// </summary>
    public async Task<IReadOnlyList<SyncQueueItem>> GetFailedAsync(int minRetryCount)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"SELECT client_item_id, item_type, payload_json, status, created_at, synced_at, retry_count, last_error
FROM sync_queue
WHERE status = $status AND retry_count >= $minRetryCount
ORDER BY created_at ASC;";
        cmd.Parameters.AddWithValue("$status", StatusFailed);
        cmd.Parameters.AddWithValue("$minRetryCount", minRetryCount);

        var results = new List<SyncQueueItem>();
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            results.Add(ReadSyncQueueItem(reader));
        }

        return results;
    }

    /// <summary>
    /// Clears the counter and the error and sets the row back to pending. synced_at is left as it
    /// was.
    /// </summary>
    public async Task RetryAsync(Guid clientItemId)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"UPDATE sync_queue
SET status = $status, retry_count = 0, last_error = NULL
WHERE client_item_id = $clientItemId;";
        cmd.Parameters.AddWithValue("$status", StatusPending);
        cmd.Parameters.AddWithValue("$clientItemId", clientItemId.ToString());

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The row stays in the table but no longer matches any query in this class.
    /// </summary>
    public async Task DismissAsync(Guid clientItemId)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"UPDATE sync_queue
SET status = $status
WHERE client_item_id = $clientItemId;";
        cmd.Parameters.AddWithValue("$status", StatusDismissed);
        cmd.Parameters.AddWithValue("$clientItemId", clientItemId.ToString());

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Only sets the flag; the entry itself is kept. An unknown id changes nothing.
    /// </summary>
    public async Task MarkActivitySyncedAsync(Guid clientItemId)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"UPDATE activity_log
SET synced = 1
WHERE client_item_id = $clientItemId;";
        cmd.Parameters.AddWithValue("$clientItemId", clientItemId.ToString());

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Upsert by client item id. Logging the same id again replaces every column, including the
    /// synced flag.
    /// </summary>
    public async Task LogActivityAsync(ActivityLogEntry entry)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO activity_log
    (client_item_id, event_type, detail_json, occurred_at, synced)
VALUES
    ($clientItemId, $eventType, $detailJson, $occurredAt, $synced)
ON CONFLICT(client_item_id) DO UPDATE SET
    event_type = excluded.event_type,
    detail_json = excluded.detail_json,
    occurred_at = excluded.occurred_at,
    synced = excluded.synced;";
        cmd.Parameters.AddWithValue("$clientItemId", entry.ClientItemId.ToString());
        cmd.Parameters.AddWithValue("$eventType", entry.EventType);
        cmd.Parameters.AddWithValue("$detailJson", entry.DetailJson);
        cmd.Parameters.AddWithValue("$occurredAt", entry.OccurredAt.ToString("O"));
        cmd.Parameters.AddWithValue("$synced", entry.Synced ? 1 : 0);

        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<IReadOnlyList<ActivityLogEntry>> GetUnsyncedActivityAsync(int batchSize)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        // Oldest entries first, capped by LIMIT. SQLite treats a negative limit as no cap, and 0
        // returns nothing. An entry keeps appearing in each batch until MarkActivitySyncedAsync
        // sets its flag.
        cmd.CommandText = @"SELECT client_item_id, event_type, detail_json, occurred_at, synced
FROM activity_log
WHERE synced = 0
ORDER BY occurred_at ASC
LIMIT $batchSize;";
        cmd.Parameters.AddWithValue("$batchSize", batchSize);

        var results = new List<ActivityLogEntry>();
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            results.Add(new ActivityLogEntry
            {
                ClientItemId = Guid.Parse(reader.GetString(0)),
                EventType = reader.GetString(1),
                DetailJson = reader.GetString(2),
                OccurredAt = DateTime.Parse(reader.GetString(3), null, DateTimeStyles.RoundtripKind),
                Synced = reader.GetInt32(4) != 0
            });
        }

        return results;
    }

    /// <summary>
    /// Reads columns by position, so their order must match the SELECT lists in GetPendingAsync and
    /// GetFailedAsync. RoundtripKind restores the DateTimeKind from the stored suffix.
    /// </summary>
    private static SyncQueueItem ReadSyncQueueItem(SqliteDataReader reader) => new()
    {
        ClientItemId = Guid.Parse(reader.GetString(0)),
        ItemType = reader.GetString(1),
        PayloadJson = reader.GetString(2),
        Status = reader.GetString(3),
        CreatedAt = DateTime.Parse(reader.GetString(4), null, DateTimeStyles.RoundtripKind),
        SyncedAt = reader.IsDBNull(5) ? null : DateTime.Parse(reader.GetString(5), null, DateTimeStyles.RoundtripKind),
        RetryCount = reader.GetInt32(6),
        LastError = reader.IsDBNull(7) ? null : reader.GetString(7)
    };
}
