using System.Text.Json;

namespace ZaltaTro.Core.WindowLayout;

/// <summary>Reads and writes a <see cref="WindowLayoutSnapshot"/> as JSON on disk.</summary>
public class WindowLayoutStore
{
    private readonly string _filePath;

    public WindowLayoutStore(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>
    /// Returns the persisted snapshot, or <c>null</c> when the file does not
    /// exist or its contents cannot be deserialized.
    /// </summary>
    public WindowLayoutSnapshot? Load()
    {
        if (!File.Exists(_filePath))
        {
            return null;
        }

        // Only malformed JSON yields null. Read failures such as access denied, and an io
        // exception, still propagate to the caller.
        try
        {
            string json = File.ReadAllText(_filePath);
            // A file holding the JSON literal null also deserializes to null, so callers already
            // have to handle null for a file that exists.
            return JsonSerializer.Deserialize<WindowLayoutSnapshot>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Serializes <paramref name="snapshot"/> and writes it to the configured file.</summary>
    public void Save(WindowLayoutSnapshot snapshot)
    {
        // A bare file name has no directory part, and CreateDirectory is skipped for it.
        string? directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string json = JsonSerializer.Serialize(snapshot);
        // This overwrites the whole file in one call, so the latest snapshot replaces any earlier
        // one entirely.
        File.WriteAllText(_filePath, json);
    }
}
