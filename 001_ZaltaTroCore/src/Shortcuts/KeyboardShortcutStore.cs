namespace ZaltaTro.Core.Shortcuts;

using System.IO;
using System.Text.Json;
using ZaltaTro.Core.Storage;

/// <summary>
/// Local file store for the user's keyboard shortcut bindings (see
/// <see cref="KeyboardShortcutSet"/>). Saved as JSON on each change; a missing or malformed
/// file is treated as "nothing configured" rather than an error.
/// </summary>
public class KeyboardShortcutStore
{
    private readonly string _filePath;

    /// <summary>Creates a store at the default local user-data path.</summary>
    public KeyboardShortcutStore()
        : this(DefaultFilePath())
    {
    }

    /// <summary>Creates a store at a specific file path (testing/custom layouts).</summary>
    public KeyboardShortcutStore(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>
    /// The default local file: <c>keyboard-shortcuts.json</c> in the user-data directory.
    /// </summary>
    public static string DefaultFilePath() => UserDataPaths.Combine("keyboard-shortcuts.json");

    /// <summary>
    /// Whether a shortcuts file exists on disk.
    /// </summary>
    public bool Exists() => File.Exists(_filePath);

    /// <summary>
    /// Loads the stored set. Missing file, malformed JSON, or an empty result -> empty set (no
    /// shortcuts configured).
    /// </summary>
    /// <returns>The stored <see cref="KeyboardShortcutSet"/>, or <see cref="KeyboardShortcutSet.Empty"/> when none is stored.</returns>
    public KeyboardShortcutSet Load()
    {
        // The existence check comes first so a first run returns Empty without reaching the read
        // and its exception paths.
        if (!File.Exists(_filePath))
        {
            return KeyboardShortcutSet.Empty;
        }

        try
        {
            var json = File.ReadAllText(_filePath);
            // A JSON literal null deserializes to null, which also maps to Empty here.
            return JsonSerializer.Deserialize<KeyboardShortcutSet>(json) ?? KeyboardShortcutSet.Empty;
        }
        catch (JsonException)
        {
            return KeyboardShortcutSet.Empty;
        }
        catch (IOException)
        {
            return KeyboardShortcutSet.Empty;
        }
    }

    /// <summary>
    /// Writes the set as JSON, creating the directory if needed.
    /// </summary>
    /// <param name="set">The bindings to persist.</param>
    public void Save(KeyboardShortcutSet set)
    {
        ArgumentNullException.ThrowIfNull(set);

        // GetDirectoryName gives empty or null for a bare file name, and then the current
        // directory is used without creating anything.
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(set);
        // WriteAllText replaces the whole file in one call, but a failure part-way can leave a
        // partial file, which Load then reads as empty.
        File.WriteAllText(_filePath, json);
    }
}
