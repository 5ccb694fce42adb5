using System;
using System.IO;
using System.Text.Json;

namespace ZaltaTro.Core.Alerts;

/// <summary>Reads and persists the <see cref="AlertTriageSet"/> as a small JSON file.
/// Writes are atomic and a corrupt file degrades to an empty set.</summary>
public class AlertTriageStore
{
    private readonly string _filePath;

    /// <summary>Default location: <c>%LOCALAPPDATA%\ZaltaTro\alert-triage.json</c>.</summary>
    public AlertTriageStore() : this(DefaultFilePath())
    {
    }

    /// <summary>Persists to an explicit file path — used by tests.</summary>
    public AlertTriageStore(string filePath) => _filePath = filePath;

    /// <summary>The default triage file path for this user.</summary>
    public static string DefaultFilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZaltaTro",
        "alert-triage.json");

    /// <summary>Loads the persisted triage set. A missing or unreadable/corrupt file yields
    /// <see cref="AlertTriageSet.Empty"/> rather than an exception — triage is an additive
    /// operator aid, never worth breaking the inbox over.</summary>
    public AlertTriageSet Load()
    {
        if (!File.Exists(_filePath))
        {
            return AlertTriageSet.Empty;
        }

        try
        {
            var loaded = JsonSerializer.Deserialize<AlertTriageSet>(File.ReadAllText(_filePath));
            // A file holding "null", or an object with no Entries array, deserialises without
            // error, so it is mapped to Empty here instead of handing out a null list.
            return loaded?.Entries is null ? AlertTriageSet.Empty : loaded;
        }
        catch (JsonException)
        {
            return AlertTriageSet.Empty;
        }
        catch (IOException)
        {
            return AlertTriageSet.Empty;
        }
        catch (UnauthorizedAccessException)
        {
            // Same treatment as the IOException case — a locked-down profile must not crash the inbox open.
            return AlertTriageSet.Empty;
        }
    }

    /// <summary>Persists the triage set, atomically (temp file then replace) so a crash mid-write
    /// can't truncate the existing record.</summary>
    public void Save(AlertTriageSet set)
    {
        ArgumentNullException.ThrowIfNull(set);

        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir))
        {
            // Without this, the first Save on a new profile throws because the folder does not
            // exist yet.
            Directory.CreateDirectory(dir);
        }

        // The temp file sits next to the target so the move stays on one volume and replaces the
        // file whole. A leftover .tmp from an earlier crash is simply overwritten.
        var tempPath = _filePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(set));
        File.Move(tempPath, _filePath, overwrite: true);
    }
}
