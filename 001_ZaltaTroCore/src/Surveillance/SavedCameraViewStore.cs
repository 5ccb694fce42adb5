using System.Text.Json;
using ZaltaTro.Core.Storage;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Persists the named camera-wall views (<see cref="SavedCameraViewSet"/>) to
/// <c>User/config.json</c> under the user-data directory. A missing, corrupt or unreadable
/// file reads as an empty set.
/// </summary>
public class SavedCameraViewStore
{
    private readonly string _filePath;

    public SavedCameraViewStore() : this(DefaultFilePath()) { }

    public SavedCameraViewStore(string filePath) => _filePath = filePath;

    public static string DefaultFilePath() => UserDataPaths.Combine("User", "config.json");

    public SavedCameraViewSet Load()
    {
        if (!File.Exists(_filePath)) return SavedCameraViewSet.Empty;
        try
        {
            var set = JsonSerializer.Deserialize<SavedCameraViewSet>(File.ReadAllText(_filePath));
            // A file without a view list reads as no views.
            return set?.Views is null ? SavedCameraViewSet.Empty : set;
        }
        catch (JsonException) { return SavedCameraViewSet.Empty; }
        catch (IOException) { return SavedCameraViewSet.Empty; }
    }

    /// <summary>Replaces the stored set, creating the folder when needed.</summary>
    public void Save(SavedCameraViewSet views)
    {
        ArgumentNullException.ThrowIfNull(views);
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(views));
    }
}
