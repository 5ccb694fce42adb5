/*
 * Persists auto-monitored SNMP devices in a SQLite table with one row per dedupe key. The
 * constructor makes sure the database directory exists, builds a read-write-create connection
 * string, switches the journal to WAL and creates the table before any query runs. Each public
 * method opens its own short-lived connection, runs synchronously and wraps the result in a
 * completed Task. UpsertAsync turns enum, timestamp and boolean fields into text and integers, and
 * ReadRow reverses those conversions when rows are loaded.
 */
using Microsoft.Data.Sqlite;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// SQLite-backed auto-SNMP-monitor store (own table in the existing
/// <c>companion.db</c> file).
/// </summary>
public sealed class SqliteAutoSnmpMonitorStore : IAutoSnmpMonitorStore
{
    /// <summary>
    /// Built once in the constructor; OpenConnection creates a fresh connection from it on every
    /// call instead of keeping one open.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Resolves companion.db under the user-data location and hands that path to the path-taking
    /// constructor.
    /// </summary>
    public SqliteAutoSnmpMonitorStore()
        : this(ZaltaTro.Core.Storage.UserDataPaths.Combine("companion.db"))
    {
    }

    public SqliteAutoSnmpMonitorStore(string dbPath)
    {
        // A bare name such as "companion.db" has an empty directory part, so creation is skipped
        // and the file resolves against the working directory.
        string? directory = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // ReadWriteCreate lets the first open create the database file when it does not exist yet.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString();

        // Runs last so the table exists before any store method can query it; a SQLite error here
        // escapes from the constructor.
        InitializeSchema();
    }

    /// <summary>
    /// The caller owns the returned open connection and disposes it with a using declaration.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private void InitializeSchema()
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand walCommand = connection.CreateCommand();
        // WAL mode is stored in the database file itself, so setting it once here carries over to
        // every later connection.
        walCommand.CommandText = "PRAGMA journal_mode=WAL;";
        walCommand.ExecuteNonQuery();

        using SqliteCommand command = connection.CreateCommand();
        // IF NOT EXISTS makes this safe to repeat on each start, but a table that already exists
        // keeps its old columns. Timestamps are stored as TEXT and booleans as INTEGER.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS auto_snmp_monitored_devices (
                dedupe_key TEXT PRIMARY KEY,
                lan_scope_key TEXT NOT NULL,
                ip TEXT NOT NULL,
                mac TEXT,
                status TEXT NOT NULL,
                status_detail TEXT,
                sys_descr TEXT,
                sys_object_id TEXT,
                sys_up_time TEXT,
                sys_name TEXT,
                consecutive_successful_polls INTEGER NOT NULL,
                first_seen_at_utc TEXT NOT NULL,
                last_attempt_at_utc TEXT NOT NULL,
                last_successful_sample_at_utc TEXT,
                credential_profile_label TEXT,
                excluded INTEGER NOT NULL
            );
            """;
        command.ExecuteNonQuery();
    }

    public Task<IReadOnlyList<AutoMonitoredSnmpDevice>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // Timestamps are round-trip text, so ordering by the string gives oldest-first when stored
        // values share one offset such as +00:00.
        command.CommandText = "SELECT * FROM auto_snmp_monitored_devices ORDER BY first_seen_at_utc;";
        using SqliteDataReader reader = command.ExecuteReader();
        var rows = new List<AutoMonitoredSnmpDevice>();
        while (reader.Read())
        {
            rows.Add(ReadRow(reader));
        }

        return Task.FromResult<IReadOnlyList<AutoMonitoredSnmpDevice>>(rows);
    }

    public Task<AutoMonitoredSnmpDevice?> GetAsync(string dedupeKey, CancellationToken cancellationToken = default)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // dedupe_key is the primary key, so at most one row can match this parameterized lookup.
        command.CommandText = "SELECT * FROM auto_snmp_monitored_devices WHERE dedupe_key = $key;";
        command.Parameters.AddWithValue("$key", dedupeKey);
        using SqliteDataReader reader = command.ExecuteReader();
        // Only the first row is read; when no row matches, the result is null.
        return Task.FromResult(reader.Read() ? ReadRow(reader) : null);
    }

    public Task UpsertAsync(AutoMonitoredSnmpDevice device, CancellationToken cancellationToken = default)
    {
        using SqliteConnection connection = OpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // ON CONFLICT on the primary key turns a repeated insert into an update of the existing
        // row. first_seen_at_utc is left out of the SET list, so the first-seen time from the
        // original insert survives later upserts. Inside SET, excluded.x names the proposed row,
        // while the final assignment writes the column that is literally called excluded.
        command.CommandText = """
            INSERT INTO auto_snmp_monitored_devices
                (dedupe_key, lan_scope_key, ip, mac, status, status_detail, sys_descr, sys_object_id,
                 sys_up_time, sys_name, consecutive_successful_polls, first_seen_at_utc, last_attempt_at_utc,
                 last_successful_sample_at_utc, credential_profile_label, excluded)
            VALUES
                ($key, $lanScopeKey, $ip, $mac, $status, $statusDetail, $sysDescr, $sysObjectId,
                 $sysUpTime, $sysName, $polls, $firstSeen, $lastAttempt, $lastSuccess, $credLabel, $excluded)
            ON CONFLICT(dedupe_key) DO UPDATE SET
                lan_scope_key = excluded.lan_scope_key, ip = excluded.ip, mac = excluded.mac,
                status = excluded.status, status_detail = excluded.status_detail,
                sys_descr = excluded.sys_descr, sys_object_id = excluded.sys_object_id,
                sys_up_time = excluded.sys_up_time, sys_name = excluded.sys_name,
                consecutive_successful_polls = excluded.consecutive_successful_polls,
                last_attempt_at_utc = excluded.last_attempt_at_utc,
                last_successful_sample_at_utc = excluded.last_successful_sample_at_utc,
                credential_profile_label = excluded.credential_profile_label,
                excluded = excluded.excluded;
            """;
        command.Parameters.AddWithValue("$key", device.DedupeKey);
        command.Parameters.AddWithValue("$lanScopeKey", device.LanScopeKey);
        command.Parameters.AddWithValue("$ip", device.Ip);
        // Null values are passed as DBNull.Value so the column receives SQL NULL.
        command.Parameters.AddWithValue("$mac", (object?)device.Mac ?? DBNull.Value);
        // The enum member name is stored and later parsed back by ReadRow, so renaming a member
        // breaks reading rows written under the old name.
        command.Parameters.AddWithValue("$status", device.Status.ToString());
        command.Parameters.AddWithValue("$statusDetail", (object?)device.StatusDetail ?? DBNull.Value);
        command.Parameters.AddWithValue("$sysDescr", (object?)device.SysDescr ?? DBNull.Value);
        command.Parameters.AddWithValue("$sysObjectId", (object?)device.SysObjectId ?? DBNull.Value);
        command.Parameters.AddWithValue("$sysUpTime", (object?)device.SysUpTime ?? DBNull.Value);
        command.Parameters.AddWithValue("$sysName", (object?)device.SysName ?? DBNull.Value);
        command.Parameters.AddWithValue("$polls", device.ConsecutiveSuccessfulPolls);
        // The round-trip "O" format keeps the offset and full tick precision, so ReadRow's
        // DateTimeOffset.Parse restores the same instant.
        command.Parameters.AddWithValue("$firstSeen", device.FirstSeenAtUtc.ToString("O"));
        command.Parameters.AddWithValue("$lastAttempt", device.LastAttemptAtUtc.ToString("O"));
        // With no successful sample, ?. gives null and ?? then swaps in DBNull.Value.
        command.Parameters.AddWithValue("$lastSuccess", device.LastSuccessfulSampleAtUtc?.ToString("O") ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$credLabel", (object?)device.CredentialProfileLabel ?? DBNull.Value);
        // SQLite has no boolean type; true is written as 1 and ReadRow treats any nonzero value as
        // true.
        command.Parameters.AddWithValue("$excluded", device.Excluded ? 1 : 0);
        command.ExecuteNonQuery();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Columns are looked up by name, so SELECT * works whatever the physical column order; the
    /// argument order at the end must match the AutoMonitoredSnmpDevice constructor.
    /// </summary>
    private static AutoMonitoredSnmpDevice ReadRow(SqliteDataReader reader)
    {
        string key = reader.GetString(reader.GetOrdinal("dedupe_key"));
        string lan = reader.GetString(reader.GetOrdinal("lan_scope_key"));
        string ip = reader.GetString(reader.GetOrdinal("ip"));
        string? mac = reader.IsDBNull(reader.GetOrdinal("mac")) ? null : reader.GetString(reader.GetOrdinal("mac"));
        // Enum.Parse throws on a name that is not a SnmpMonitoringStatus member, which aborts the
        // whole GetAllAsync or GetAsync call.
        SnmpMonitoringStatus status = Enum.Parse<SnmpMonitoringStatus>(reader.GetString(reader.GetOrdinal("status")));
        string? statusDetail = reader.IsDBNull(reader.GetOrdinal("status_detail")) ? null : reader.GetString(reader.GetOrdinal("status_detail"));
        string? sysDescr = reader.IsDBNull(reader.GetOrdinal("sys_descr")) ? null : reader.GetString(reader.GetOrdinal("sys_descr"));
        string? sysObjectId = reader.IsDBNull(reader.GetOrdinal("sys_object_id")) ? null : reader.GetString(reader.GetOrdinal("sys_object_id"));
        string? sysUpTime = reader.IsDBNull(reader.GetOrdinal("sys_up_time")) ? null : reader.GetString(reader.GetOrdinal("sys_up_time"));
        string? sysName = reader.IsDBNull(reader.GetOrdinal("sys_name")) ? null : reader.GetString(reader.GetOrdinal("sys_name"));
        int polls = reader.GetInt32(reader.GetOrdinal("consecutive_successful_polls"));
        // These non-null columns hold the "O" text written by UpsertAsync, which carries its own
        // offset for parsing.
        DateTimeOffset firstSeen = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("first_seen_at_utc")));
        DateTimeOffset lastAttempt = DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("last_attempt_at_utc")));
        DateTimeOffset? lastSuccess = reader.IsDBNull(reader.GetOrdinal("last_successful_sample_at_utc"))
            ? null
            : DateTimeOffset.Parse(reader.GetString(reader.GetOrdinal("last_successful_sample_at_utc")));
        string? credLabel = reader.IsDBNull(reader.GetOrdinal("credential_profile_label")) ? null : reader.GetString(reader.GetOrdinal("credential_profile_label"));
        bool excluded = reader.GetInt32(reader.GetOrdinal("excluded")) != 0;
        return new AutoMonitoredSnmpDevice(
            key, lan, ip, mac, status, statusDetail, sysDescr, sysObjectId, sysUpTime, sysName,
            polls, firstSeen, lastAttempt, lastSuccess, credLabel, excluded);
    }
}
