/*
 * Persists device login credentials in a local SQLite database on Windows, with each password
 * encrypted by DPAPI under the current user's scope before it is stored. The constructor makes
 * sure the database folder exists and creates the table; after that, every public method opens its
 * own short-lived connection, runs one parameterized statement and closes it. Saving upserts by
 * device ID, and loading decrypts the password on the way out.
 */
using System.Runtime.Versioning;
using ZaltaTro.Core.Storage;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace ZaltaTro.Core.Auth;

[SupportedOSPlatform("windows")]
public class SqliteLocalDeviceCredentialStore : ILocalDeviceCredentialStore
{
    private readonly string _connectionString;

    public SqliteLocalDeviceCredentialStore()
        : this(DefaultDbPath())
    {
    }

    public SqliteLocalDeviceCredentialStore(string dbPath)
    {
        // A bare file name gives an empty directory name, so CreateDirectory is skipped for it.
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

        InitializeSchema();
    }

    private static string DefaultDbPath()
    {
        return UserDataPaths.Combine("companion.db");
    }

    private SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    private void InitializeSchema()
    {
        using var conn = OpenConnection();
        using var pragmaCmd = conn.CreateCommand();
        // Write-ahead logging is a persistent setting of the database file, so setting it once
        // here covers the later connections.
        pragmaCmd.CommandText = "PRAGMA journal_mode=WAL;";
        pragmaCmd.ExecuteNonQuery();

        using var createCmd = conn.CreateCommand();
        createCmd.CommandText = """
            CREATE TABLE IF NOT EXISTS device_credentials (
                device_id INTEGER PRIMARY KEY,
                username TEXT NOT NULL,
                password_encrypted BLOB NOT NULL,
                saved_at TEXT NOT NULL
            );
            """;
        createCmd.ExecuteNonQuery();
    }

    public void SaveCredential(int deviceId, string username, string password)
    {
        // The encryption is tied to the current Windows user, so only that user account can
        // decrypt the blob later.
        var encryptedPassword = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);

        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // An existing row for the device is overwritten in place, which keeps one row per device
        // ID.
        cmd.CommandText = """
            INSERT INTO device_credentials (device_id, username, password_encrypted, saved_at)
            VALUES ($deviceId, $username, $passwordEncrypted, $savedAt)
            ON CONFLICT(device_id) DO UPDATE SET
                username = excluded.username,
                password_encrypted = excluded.password_encrypted,
                saved_at = excluded.saved_at;
            """;
        cmd.Parameters.AddWithValue("$deviceId", deviceId);
        cmd.Parameters.AddWithValue("$username", username);
        cmd.Parameters.AddWithValue("$passwordEncrypted", encryptedPassword);
        // The round-trip "O" format stores the UTC time as ISO 8601 text.
        cmd.Parameters.AddWithValue("$savedAt", DateTime.UtcNow.ToString("O"));
        cmd.ExecuteNonQuery();
    }

    public DeviceCredential? LoadCredential(int deviceId)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT username, password_encrypted FROM device_credentials WHERE device_id = $deviceId;";
        cmd.Parameters.AddWithValue("$deviceId", deviceId);

        using var reader = cmd.ExecuteReader();
        // A device with no row gives null rather than an exception.
        if (!reader.Read())
        {
            return null;
        }

        var username = reader.GetString(0);
        var encrypted = (byte[])reader["password_encrypted"];
        // Unprotect reverses SaveCredential's encryption and throws if run under a different
        // Windows user.
        var password = Encoding.UTF8.GetString(
            ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser));

        return new DeviceCredential(username, password);
    }

    public void ClearCredential(int deviceId)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM device_credentials WHERE device_id = $deviceId;";
        cmd.Parameters.AddWithValue("$deviceId", deviceId);
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<int> GetAllDeviceIds()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT device_id FROM device_credentials;";

        using var reader = cmd.ExecuteReader();
        // The IDs come back in whatever order SQLite returns, because the query has no ORDER BY.
        var ids = new List<int>();
        while (reader.Read())
        {
            ids.Add(reader.GetInt32(0));
        }

        return ids;
    }
}
