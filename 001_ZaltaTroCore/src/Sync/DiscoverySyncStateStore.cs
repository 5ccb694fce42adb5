/*
 * Keeps one scan snapshot as JSON in a single file: Save overwrites the whole file with the latest
 * snapshot, and TryLoad reads it back, returning null when the file is absent or reading or
 * parsing throws.
 */
using System.Text.Json;
using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Storage;

namespace ZaltaTro.Core.Sync;

/// <summary>
/// Persists the last discovery sync snapshot (scanned vs synced matches).
/// </summary>
public sealed class DiscoverySyncStateStore
{
    private readonly string _statePath;

    public DiscoverySyncStateStore(string statePath) => _statePath = statePath;

    /// <summary>
    /// Creates the user data root first, so a store built here has its directory before any Save.
    /// </summary>
    public static DiscoverySyncStateStore CreateDefault()
    {
        var dir = UserDataPaths.Root;
        Directory.CreateDirectory(dir);
        return new DiscoverySyncStateStore(Path.Combine(dir, "discovery-sync-state.json"));
    }

    public void Save(DiscoveryScanSnapshot snapshot)
    {
        // Any exception from directory creation, serialization or writing is swallowed, so Save
        // never throws.
        try
        {
            var dir = Path.GetDirectoryName(_statePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_statePath, JsonSerializer.Serialize(snapshot));
        }
        catch { /* best-effort persistence */ }
    }

    public DiscoveryScanSnapshot? TryLoad()
    {
        try
        {
            if (!File.Exists(_statePath)) return null;
            return JsonSerializer.Deserialize<DiscoveryScanSnapshot>(File.ReadAllText(_statePath));
        }
        catch { return null; }
    }
}
