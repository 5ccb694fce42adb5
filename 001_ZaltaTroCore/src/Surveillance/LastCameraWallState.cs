using ZaltaTro.Core.Storage;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// The exact camera wall the Cameras screen last left: which cameras were on screen, in which
/// grid cells, and what the split mode and NVR filter were, so the next open or sign-in can
/// reconnect the SAME mix of cameras.
/// </summary>
/// <param name="CameraIds">Camera Manager device id per cell, index-aligned with the wall grid;
/// 0 means the cell was empty.</param>
/// <param name="SplitMode">1 (T1), 4 (T4), or 9 (T9).</param>
/// <param name="NvrFilterId">The NVR channel filter that was active WHEN this snapshot was
/// recorded; <see langword="null"/> means "All".</param>
public record LastCameraWallState(IReadOnlyList<int> CameraIds, int SplitMode, int? NvrFilterId);

/// <summary>Persists the camera wall's last state to <c>camera-wall-last-state.json</c> via
/// <see cref="UserDataPaths.Combine"/>. A missing, corrupt or unreadable file simply reads as
/// "no saved state".</summary>
public class LastCameraWallStateStore
{
    private readonly string _filePath;

    public LastCameraWallStateStore() : this(DefaultFilePath()) { }

    public LastCameraWallStateStore(string filePath) => _filePath = filePath;

    /// <summary>The default file path, routed through <see cref="UserDataPaths.Combine"/> by the
    /// public parameterless constructor.</summary>
    public static string DefaultFilePath() => UserDataPaths.Combine("camera-wall-last-state.json");

    /// <summary>The last saved wall state, or <see langword="null"/> when there is none, or the
    /// stored file is unreadable / not a saved state (a file with no cameras).</summary>
    public LastCameraWallState? Load()
    {
        if (!File.Exists(_filePath)) return null;
        try
        {
            // A file holding JSON null, or one that fails to parse, reads as no saved state rather
            // than throwing.
            var state = System.Text.Json.JsonSerializer.Deserialize<LastCameraWallState>(File.ReadAllText(_filePath));
            // A file without a camera list reads as "no saved state".
            return state is null || state.CameraIds is null ? null : state;
        }
        catch (System.Text.Json.JsonException) { return null; }
        catch (IOException) { return null; }
    }

    /// <summary>Persist <paramref name="state"/>, overwriting any previous one, creating the
    /// containing directory when needed.</summary>
    public void Save(LastCameraWallState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var dir = Path.GetDirectoryName(_filePath);
        // A bare file name has an empty directory part, and there is nothing to create for it.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var json = System.Text.Json.JsonSerializer.Serialize(state);
        // This replaces the whole file, so the previous state is lost even if a field is missing.
        File.WriteAllText(_filePath, json);
    }
}
