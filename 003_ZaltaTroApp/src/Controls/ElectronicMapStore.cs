/*
 * Keeps electronic maps and their device pins in two SQLite tables in companion.db, with each
 * map's floor image copied into a separate folder. Every public method opens its own short-lived
 * connection through OpenAsync, which creates the tables and index when they are missing, so any
 * method can run first against a new database. Pins refer to maps only through map_id, with no
 * foreign key, so DeleteMapAsync removes a map's pins itself. Image files and rows are handled in
 * separate steps: the copy is made before the map row is inserted, and the file is deleted after
 * the rows are gone.
 */
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using ZaltaTro.Core.ElectronicMap;
using ZaltaTro.Core.Storage;

namespace ZaltaTro.App.Controls;

/// <summary>
/// Local store of the electronic maps and the devices pinned on them, in the companion's
/// companion.db. A new map's floor-plan image is copied under the user data folder (emaps/), so
/// the map keeps its image when the picked file is moved or deleted.
/// </summary>
public sealed class ElectronicMapStore
{
    /// <summary>
    /// Built once from the database path; each operation opens a fresh connection from it and
    /// disposes that connection when the operation ends.
    /// </summary>
    private readonly string _connectionString;
    private readonly string _imageFolder;

    public ElectronicMapStore()
        : this(UserDataPaths.Combine("companion.db"), UserDataPaths.Combine("emaps"))
    {
    }

    public ElectronicMapStore(string dbPath, string imageFolder)
    {
        // SQLite's create mode makes the file but not a missing folder, so the parent folder is
        // made here; a bare file name gives an empty directory, which is skipped.
        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // The image folder is not created here; CreateMapAsync creates it when the first map is
        // added.
        _imageFolder = imageFolder;
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString();
    }

    /// <summary>
    /// The schema script runs on every open; IF NOT EXISTS turns it into a no-op once the tables
    /// and index exist. The caller owns the returned open connection and must dispose it.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS electronic_maps (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL,
                image_path TEXT NOT NULL,
                created_at_utc TEXT NOT NULL,
                site_id TEXT NULL,
                floor_index INTEGER NOT NULL DEFAULT 0
            );
            CREATE TABLE IF NOT EXISTS electronic_map_pins (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                map_id INTEGER NOT NULL,
                device_id INTEGER NOT NULL,
                normalized_x REAL NOT NULL,
                normalized_y REAL NOT NULL,
                direction_degrees REAL NULL,
                fov_degrees REAL NULL
            );
            CREATE INDEX IF NOT EXISTS idx_electronic_map_pins_map ON electronic_map_pins (map_id);
            """;
        await command.ExecuteNonQueryAsync();
        return connection;
    }

    public async Task<IReadOnlyList<ElectronicMap>> GetMapsAsync()
    {
        await using var connection = await OpenAsync();
        var command = connection.CreateCommand();
        // Ordering by the AUTOINCREMENT id returns maps in the order they were created.
        command.CommandText =
            "SELECT id, name, image_path, created_at_utc, site_id, floor_index FROM electronic_maps ORDER BY id;";
        var maps = new List<ElectronicMap>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            maps.Add(ReadMap(reader));
        }
        return maps;
    }

    public async Task<IReadOnlyList<ElectronicMapPin>> GetPinsAsync(int mapId)
    {
        await using var connection = await OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT id, map_id, device_id, normalized_x, normalized_y, direction_degrees, fov_degrees
            FROM electronic_map_pins WHERE map_id = $map ORDER BY id;
            """;
        command.Parameters.AddWithValue("$map", mapId);
        var pins = new List<ElectronicMapPin>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Direction and field of view stay NULL until UpdatePinDirectionAsync sets them, so
            // both come back as null for a pin that was only placed.
            pins.Add(new ElectronicMapPin(
                reader.GetInt32(0),
                reader.GetInt32(1),
                reader.GetInt32(2),
                reader.GetDouble(3),
                reader.GetDouble(4),
                reader.IsDBNull(5) ? null : reader.GetDouble(5),
                reader.IsDBNull(6) ? null : reader.GetDouble(6)));
        }
        return pins;
    }

    /// <summary>
    /// Copies the image into the store's folder under a unique name, then inserts the map row
    /// pointing at the copy.
    /// </summary>
    public async Task<ElectronicMap> CreateMapAsync(string name, string imageSourcePath)
    {
        Directory.CreateDirectory(_imageFolder);
        // A random 32-hex-digit name keeps the source's extension, so two picks of the same
        // plan.png give two distinct copies such as <32 hex digits>.png. File.Copy throws when the
        // source is missing, which happens before any row is inserted.
        var imagePath = Path.Combine(_imageFolder, Guid.NewGuid().ToString("N") + Path.GetExtension(imageSourcePath));
        File.Copy(imageSourcePath, imagePath);

        var createdAt = DateTime.UtcNow;
        await using var connection = await OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO electronic_maps (name, image_path, created_at_utc, floor_index)
            VALUES ($name, $image, $created, 0);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$name", name);
        command.Parameters.AddWithValue("$image", imagePath);
        // Stored in the round-trip "o" format; ReadMap parses it back with RoundtripKind so the
        // UTC kind is preserved.
        command.Parameters.AddWithValue("$created", createdAt.ToString("o", CultureInfo.InvariantCulture));
        // last_insert_rowid returns a 64-bit value, converted here to the int id the model uses.
        var id = Convert.ToInt32(await command.ExecuteScalarAsync(), CultureInfo.InvariantCulture);
        return new ElectronicMap(id, name, imagePath, createdAt);
    }

    /// <summary>Deletes the map, its pins and its copied image.</summary>
    public async Task DeleteMapAsync(int mapId)
    {
        await using var connection = await OpenAsync();
        var select = connection.CreateCommand();
        select.CommandText = "SELECT image_path FROM electronic_maps WHERE id = $id;";
        select.Parameters.AddWithValue("$id", mapId);
        // The path is read before the delete, because the row is the only record of which file
        // belongs to the map. For an unknown id the scalar is null; the deletes then match no rows
        // and no file is touched.
        var imagePath = await select.ExecuteScalarAsync() as string;

        // One command removes the pins first and then the map row.
        var delete = connection.CreateCommand();
        delete.CommandText =
            """
            DELETE FROM electronic_map_pins WHERE map_id = $id;
            DELETE FROM electronic_maps WHERE id = $id;
            """;
        delete.Parameters.AddWithValue("$id", mapId);
        await delete.ExecuteNonQueryAsync();

        // A file is deleted only when its full path lies under the store's image folder (compared
        // case-insensitively) and still exists.
        if (imagePath is not null
            && Path.GetFullPath(imagePath).StartsWith(Path.GetFullPath(_imageFolder), StringComparison.OrdinalIgnoreCase)
            && File.Exists(imagePath))
        {
            File.Delete(imagePath);
        }
    }

    public async Task UpdateMapSiteAndFloorAsync(int mapId, string? siteId, int floorIndex)
    {
        await using var connection = await OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "UPDATE electronic_maps SET site_id = $site, floor_index = $floor WHERE id = $id;";
        // A blank or whitespace site id is written as NULL, which ReadMap returns as null.
        command.Parameters.AddWithValue("$site", string.IsNullOrWhiteSpace(siteId) ? DBNull.Value : siteId);
        command.Parameters.AddWithValue("$floor", floorIndex);
        command.Parameters.AddWithValue("$id", mapId);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// The new pin has no direction or field of view; those columns stay NULL until
    /// UpdatePinDirectionAsync runs.
    /// </summary>
    public async Task<ElectronicMapPin> AddPinAsync(int mapId, int deviceId, double normalizedX, double normalizedY)
    {
        await using var connection = await OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO electronic_map_pins (map_id, device_id, normalized_x, normalized_y)
            VALUES ($map, $device, $x, $y);
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$map", mapId);
        command.Parameters.AddWithValue("$device", deviceId);
        command.Parameters.AddWithValue("$x", normalizedX);
        command.Parameters.AddWithValue("$y", normalizedY);
        var id = Convert.ToInt32(await command.ExecuteScalarAsync(), CultureInfo.InvariantCulture);
        return new ElectronicMapPin(id, mapId, deviceId, normalizedX, normalizedY);
    }

    /// <summary>
    /// An unknown pin id updates no rows and raises no error; the same holds for RemovePinAsync and
    /// UpdatePinDirectionAsync.
    /// </summary>
    public async Task UpdatePinPositionAsync(int pinId, double normalizedX, double normalizedY)
    {
        await using var connection = await OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "UPDATE electronic_map_pins SET normalized_x = $x, normalized_y = $y WHERE id = $id;";
        command.Parameters.AddWithValue("$x", normalizedX);
        command.Parameters.AddWithValue("$y", normalizedY);
        command.Parameters.AddWithValue("$id", pinId);
        await command.ExecuteNonQueryAsync();
    }

    public async Task RemovePinAsync(int pinId)
    {
        await using var connection = await OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM electronic_map_pins WHERE id = $id;";
        command.Parameters.AddWithValue("$id", pinId);
        await command.ExecuteNonQueryAsync();
    }

    public async Task UpdatePinDirectionAsync(int pinId, double directionDegrees, double fovDegrees)
    {
        await using var connection = await OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText =
            "UPDATE electronic_map_pins SET direction_degrees = $direction, fov_degrees = $fov WHERE id = $id;";
        command.Parameters.AddWithValue("$direction", directionDegrees);
        command.Parameters.AddWithValue("$fov", fovDegrees);
        command.Parameters.AddWithValue("$id", pinId);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Column positions must match the SELECT list in GetMapsAsync. A NULL site_id becomes null,
    /// and floor_index falls back to 0 through its column default.
    /// </summary>
    private static ElectronicMap ReadMap(SqliteDataReader reader) => new(
        reader.GetInt32(0),
        reader.GetString(1),
        reader.GetString(2),
        DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        reader.IsDBNull(4) ? null : reader.GetString(4),
        reader.GetInt32(5));
}
