using Microsoft.Data.Sqlite;

namespace ZaltaTro.Core.Preferences;

/// <summary>
/// SQLite-backed K/V store for small UI preferences: user opt-in flags,
/// last-used profile names, etc. Lives in the per-user data directory
/// so it survives app updates but doesn't leak across user accounts on
/// multi-tech machines.
///
/// Fresh connection per call, parameterized SQL only. It has its own
/// schema and lifecycle: it isn't an event store — it's a preferences
/// map.
/// </summary>
public class UiPreferencesStore
{
    private readonly string _connectionString;

    public UiPreferencesStore() : this(DefaultDbPath())
    {
    }

    public UiPreferencesStore(string dbPath)
    {
        // The parent folder is created first. ReadWriteCreate makes a missing database file but
        // not missing directories.
        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString();
        // The schema is created in the constructor, so an unopenable database throws here.
        // GetAsync and SetAsync then assume the table exists.
        InitializeSchema();
    }

    private static string DefaultDbPath()
    {
        return Storage.UserDataPaths.Combine("companion.db");
    }

    private SqliteConnection OpenConnection()
    {
        // Each call opens and disposes its own connection, so no connection state is shared
        // between concurrent callers.
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private void InitializeSchema()
    {
        using var connection = OpenConnection();
        using (var pragma = connection.CreateCommand())
        {
            // WAL mode is stored in the database file, so setting it once at startup also covers
            // every later connection.
            pragma.CommandText = "PRAGMA journal_mode=WAL;";
            pragma.ExecuteNonQuery();
        }
        using var create = connection.CreateCommand();
        create.CommandText = """
            CREATE TABLE IF NOT EXISTS ui_preferences (
                key   TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );
            """;
        create.ExecuteNonQuery();
    }

    /// <summary>
    /// Read a value by key. Returns null when the key is unset; callers
    /// should treat null as "use the default."
    /// </summary>
    public async Task<string?> GetAsync(string key)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT value FROM ui_preferences WHERE key = $key;";
        cmd.Parameters.AddWithValue("$key", key);
        var result = await cmd.ExecuteScalarAsync();
        // Value is NOT NULL, so a null result here can only mean no row for the key.
        return result as string;
    }

    /// <summary>
    /// Set a value. Upserts — overwrites any prior value for the key.
    /// </summary>
    public async Task SetAsync(string key, string value)
    {
        using var connection = OpenConnection();
        using var cmd = connection.CreateCommand();
        // The upsert keeps one row per key. Writing the same value twice leaves the table
        // unchanged.
        cmd.CommandText = """
            INSERT INTO ui_preferences (key, value) VALUES ($key, $value)
            ON CONFLICT(key) DO UPDATE SET value = excluded.value;
            """;
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        await cmd.ExecuteNonQueryAsync();
    }
}
