/*
 * Keeps a local SQLite snapshot of the NVR list and each NVR's channel list, and rebuilds them
 * into one tree that carries a freshness timestamp. The constructor ensures that the folder and
 * the schema exist, and each method then opens and disposes its own connection. SaveNvrList
 * replaces every NVR row and stamps the list time in the meta table. SaveChannels replaces only
 * one NVR's channel rows. LoadTree returns null until a list stamp exists, then returns the NVRs
 * in saved order, the channels grouped by NVR id, and the oldest save time it found.
 */
using System.Globalization;

using Microsoft.Data.Sqlite;

using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Storage;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// SQLite-backed <see cref="IDeviceTreeCache"/>, stored as <c>companion.db</c>
/// in the local data directory with WAL-mode journaling.
/// Schema is created on first open; each save replaces the previously stored rows
/// so the cache is a snapshot of the last fetch.
/// </summary>
public class SqliteDeviceTreeCache : IDeviceTreeCache
{
    /// <summary>
    /// Meta key holding the UTC "O"-format time of the last SaveNvrList; only SaveNvrList writes
    /// it, so channels saved alone never make LoadTree return a tree.
    /// </summary>
    private const string NvrListSavedAtKey = "nvr_list_saved_at";

    /// <summary>
    /// Built once here; every method opens a fresh connection from it and disposes it before
    /// returning, so no connection outlives a call.
    /// </summary>
    private readonly string _connectionString;

    public SqliteDeviceTreeCache()
        : this(DefaultDbPath())
    {
    }

    public SqliteDeviceTreeCache(string dbPath)
    {
        // For a bare file name such as "companion.db" the directory part is empty, so nothing is
        // created and the file is resolved against the working directory.
        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // ReadWriteCreate lets the first open create the database file when it is missing.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString();
        // Runs in the constructor so every later method can assume all three tables exist.
        InitializeSchema();
    }

    private static string DefaultDbPath() => UserDataPaths.Combine("companion.db");

    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private void InitializeSchema()
    {
        using var conn = OpenConnection();
        using (var wal = conn.CreateCommand())
        {
            wal.CommandText = "PRAGMA journal_mode=WAL;";
            wal.ExecuteNonQuery();
        }
        using var cmd = conn.CreateCommand();
        // IF NOT EXISTS makes this repeatable on every start, but it never alters an existing
        // table, so a changed column list here does not reach a database file that already exists.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS device_tree_nvrs (
                nvr_id INTEGER PRIMARY KEY,
                ordinal INTEGER NOT NULL,
                name TEXT NOT NULL,
                sn TEXT,
                status TEXT,
                cloud_port INTEGER,
                device_code TEXT,
                has_auth_key INTEGER NOT NULL,
                driver_type TEXT
            );
            CREATE TABLE IF NOT EXISTS device_tree_channels (
                nvr_id INTEGER NOT NULL,
                device_id INTEGER NOT NULL,
                ordinal INTEGER NOT NULL,
                name TEXT NOT NULL,
                mac TEXT NOT NULL,
                ip TEXT,
                status TEXT NOT NULL,
                model TEXT,
                device_type TEXT,
                sn TEXT,
                driver_type TEXT,
                saved_at TEXT NOT NULL,
                PRIMARY KEY (nvr_id, device_id)
            );
            CREATE TABLE IF NOT EXISTS device_tree_meta (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );
            """;
        cmd.ExecuteNonQuery();
    }

    public void SaveNvrList(IReadOnlyList<NvrDevice> nvrs)
    {
        ArgumentNullException.ThrowIfNull(nvrs);
        using var conn = OpenConnection();
        // The delete, the inserts and the stamp share one transaction; if any insert throws (for
        // example a duplicate nvr_id), disposing the uncommitted transaction rolls back and the
        // previous list survives.
        using var tx = conn.BeginTransaction();

        using (var delete = conn.CreateCommand())
        {
            delete.Transaction = tx;
            // Only NVR rows are cleared; channel rows of NVRs dropped from the list stay stored
            // and still come back from LoadTree under their old nvr_id.
            delete.CommandText = "DELETE FROM device_tree_nvrs;";
            delete.ExecuteNonQuery();
        }

        for (var i = 0; i < nvrs.Count; i++)
        {
            var nvr = nvrs[i];
            using var insert = conn.CreateCommand();
            insert.Transaction = tx;
            insert.CommandText = """
                INSERT INTO device_tree_nvrs
                    (nvr_id, ordinal, name, sn, status, cloud_port, device_code, has_auth_key, driver_type)
                VALUES ($id, $ordinal, $name, $sn, $status, $cloudPort, $deviceCode, $hasAuthKey, $driverType);
                """;
            insert.Parameters.AddWithValue("$id", nvr.Id);
            // Stores list position, so LoadTree's ORDER BY ordinal returns input order: ids [7, 3]
            // get ordinals 0 and 1 and load back as [7, 3], not sorted by id.
            insert.Parameters.AddWithValue("$ordinal", i);
            insert.Parameters.AddWithValue("$name", nvr.Name);
            // The object cast lets ?? pick DBNull, so a null field is stored as SQL NULL.
            insert.Parameters.AddWithValue("$sn", nvr.Sn ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$status", nvr.Status ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$cloudPort", nvr.CloudPort ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$deviceCode", nvr.DeviceCode ?? (object)DBNull.Value);
            // Stored as 0 or 1; LoadTree treats any nonzero value as true.
            insert.Parameters.AddWithValue("$hasAuthKey", nvr.HasAuthKey ? 1 : 0);
            insert.Parameters.AddWithValue("$driverType", nvr.DriverType ?? (object)DBNull.Value);
            insert.ExecuteNonQuery();
        }

        using (var meta = conn.CreateCommand())
        {
            meta.Transaction = tx;
            meta.CommandText = """
                INSERT INTO device_tree_meta (key, value) VALUES ($key, $value)
                ON CONFLICT(key) DO UPDATE SET value = excluded.value;
                """;
            meta.Parameters.AddWithValue("$key", NvrListSavedAtKey);
            // The upsert keeps a single row per key; the "O" round-trip format is what LoadTree
            // parses back with RoundtripKind.
            meta.Parameters.AddWithValue("$value", DateTime.UtcNow.ToString("O"));
            meta.ExecuteNonQuery();
        }

        tx.Commit();
    }

    public void SaveChannels(int nvrId, IReadOnlyList<FleetDevice> channels)
    {
        ArgumentNullException.ThrowIfNull(channels);
        // Taken once before the loop so every row of this batch carries the same saved_at.
        var savedAt = DateTime.UtcNow.ToString("O");
        using var conn = OpenConnection();
        using var tx = conn.BeginTransaction();

        using (var delete = conn.CreateCommand())
        {
            delete.Transaction = tx;
            // Only this NVR's rows are replaced, so other NVRs keep their own saved_at; nvrId does
            // not have to appear in device_tree_nvrs.
            delete.CommandText = "DELETE FROM device_tree_channels WHERE nvr_id = $nvrId;";
            delete.Parameters.AddWithValue("$nvrId", nvrId);
            delete.ExecuteNonQuery();
        }

        for (var i = 0; i < channels.Count; i++)
        {
            var channel = channels[i];
            using var insert = conn.CreateCommand();
            insert.Transaction = tx;
            insert.CommandText = """
                INSERT INTO device_tree_channels
                    (nvr_id, device_id, ordinal, name, mac, ip, status, model, device_type, sn, driver_type, saved_at)
                VALUES ($nvrId, $deviceId, $ordinal, $name, $mac, $ip, $status, $model, $deviceType, $sn, $driverType, $savedAt);
                """;
            insert.Parameters.AddWithValue("$nvrId", nvrId);
            insert.Parameters.AddWithValue("$deviceId", channel.Id);
            // The ordinal restarts at 0 for each NVR, which is what ORDER BY nvr_id, ordinal
            // relies on when loading.
            insert.Parameters.AddWithValue("$ordinal", i);
            insert.Parameters.AddWithValue("$name", channel.Name);
            insert.Parameters.AddWithValue("$mac", channel.Mac);
            insert.Parameters.AddWithValue("$ip", channel.Ip ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$status", channel.Status);
            insert.Parameters.AddWithValue("$model", channel.Model ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$deviceType", channel.DeviceType ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$sn", channel.Sn ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$driverType", channel.DriverType ?? (object)DBNull.Value);
            insert.Parameters.AddWithValue("$savedAt", savedAt);
            // A repeated channel Id for the same NVR breaks the (nvr_id, device_id) key and
            // throws, which rolls back to the old channel rows.
            insert.ExecuteNonQuery();
        }

        tx.Commit();
    }

    public CachedNvrTree? LoadTree()
    {
        using var conn = OpenConnection();

        DateTime oldest;
        using (var metaCmd = conn.CreateCommand())
        {
            metaCmd.CommandText = "SELECT value FROM device_tree_meta WHERE key = $key;";
            metaCmd.Parameters.AddWithValue("$key", NvrListSavedAtKey);
            // A missing key or an unparsable value means no list was ever saved; otherwise the
            // list time becomes the starting value for oldest.
            if (metaCmd.ExecuteScalar() is not string savedAt
                || !DateTime.TryParse(savedAt, null, DateTimeStyles.RoundtripKind, out oldest))
            {
                return null; // Brand-new or never-populated cache → installed-empty.
            }
        }

        var nvrs = new List<NvrDevice>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT nvr_id, name, sn, status, cloud_port, device_code, has_auth_key, driver_type
                FROM device_tree_nvrs ORDER BY ordinal;
                """;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Constructor arguments are positional and must follow the SELECT column order.
                nvrs.Add(new NvrDevice(
                    reader.GetInt32(0),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetInt32(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.GetInt32(6) != 0,
                    reader.IsDBNull(7) ? null : reader.GetString(7)));
            }
        }

        // NVRs without channel rows get no entry here, rather than an empty list.
        var channelsByNvr = new Dictionary<int, IReadOnlyList<FleetDevice>>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
                SELECT nvr_id, device_id, name, mac, ip, status, model, device_type, sn, driver_type, saved_at
                FROM device_tree_channels ORDER BY nvr_id, ordinal;
                """;
            using var reader = cmd.ExecuteReader();
            var buffers = new Dictionary<int, List<FleetDevice>>();
            // The tree is only as fresh as its oldest part: the list timestamp or any
            // channel row saved earlier than it.
            while (reader.Read())
            {
                var nvrId = reader.GetInt32(0);
                // Buckets are found by dictionary lookup, so grouping does not depend on row
                // order; row order only fixes the ordinal order inside each bucket.
                if (!buffers.TryGetValue(nvrId, out var bucket))
                {
                    bucket = new List<FleetDevice>();
                    buffers[nvrId] = bucket;
                }
                bucket.Add(new FleetDevice(
                    reader.GetInt32(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.GetString(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6),
                    reader.IsDBNull(7) ? null : reader.GetString(7),
                    reader.IsDBNull(8) ? null : reader.GetString(8),
                    DriverType: reader.IsDBNull(9) ? null : reader.GetString(9)));
                // Example: list saved at 10:00, NVR 1 channels at 09:30, NVR 2 at 10:05 gives
                // oldest 09:30. A row whose saved_at does not parse is skipped.
                if (DateTime.TryParse(reader.GetString(10), null, DateTimeStyles.RoundtripKind, out var rowSavedAt)
                    && rowSavedAt < oldest)
                {
                    oldest = rowSavedAt;
                }
            }
            // Copies into the read-only-typed dictionary that CachedNvrTree takes.
            foreach (var (nvrId, bucket) in buffers)
                channelsByNvr[nvrId] = bucket;
        }

        // channelsByNvr may hold ids that are not in nvrs, such as stale channels kept by
        // SaveNvrList.
        return new CachedNvrTree(nvrs, channelsByNvr, oldest);
    }

    public void Clear()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // The statements run with no explicit transaction. Once the meta row is gone, LoadTree
        // returns null again.
        cmd.CommandText = """
            DELETE FROM device_tree_channels;
            DELETE FROM device_tree_nvrs;
            DELETE FROM device_tree_meta;
            """;
        cmd.ExecuteNonQuery();
    }
}
