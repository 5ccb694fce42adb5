using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZaltaTro.Core.Storage;

namespace ZaltaTro.Core.Updates;

/// <summary>
/// Per-account dismissal of the "What's new" stripe. One JSON file per account, keyed by the
/// SHA256 of the caller-supplied <c>accountKey</c>. No signing: this is UX state — a corrupt or
/// deleted store only means the stripe reappears, which is the safe direction to fail.
/// </summary>
public sealed class ReleaseNotesDismissStore
{
    /// <summary>
    /// Record so Save can derive the new state with a with-expression; init-only keeps a loaded
    /// state unchanged until written back.
    /// </summary>
    private sealed record DismissState
    {
        /// <summary>
        /// Defaults to empty so a file missing this property still loads as "nothing dismissed".
        /// </summary>
        public string[] DismissedVersions { get; init; } = Array.Empty<string>();
    }

    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    private readonly string _directory;

    public ReleaseNotesDismissStore()
        : this(DefaultDirectory())
    {
    }

    public ReleaseNotesDismissStore(string directory)
    {
        _directory = directory;
    }

    /// <summary>Marks one version dismissed for this account. Idempotent.</summary>
    public void DismissVersion(string accountKey, string version)
    {
        var state = Load(accountKey);
        if (state.DismissedVersions.Contains(version))
        {
            return;
        }
        Save(accountKey, state with { DismissedVersions = [.. state.DismissedVersions, version] });
    }

    /// <summary>Marks every given version dismissed for this account in one write — "Dismiss all".</summary>
    public void DismissAll(string accountKey, IEnumerable<string> versions)
    {
        var state = Load(accountKey);
        // Distinct keeps the first occurrence, so existing entries keep their order and new
        // versions append after them; duplicates within the input collapse too.
        var merged = state.DismissedVersions.Concat(versions).Distinct().ToArray();
        Save(accountKey, state with { DismissedVersions = merged });
    }

    public bool IsDismissed(string accountKey, string version) =>
        Load(accountKey).DismissedVersions.Contains(version);

    /// <summary>Filters out dismissed versions, preserving manifest order ("the rest").</summary>
    public IReadOnlyList<ReleaseNoteEntry> FilterUndismissed(string accountKey, IReadOnlyList<ReleaseNoteEntry> entries)
    {
        var dismissed = Load(accountKey).DismissedVersions;
        if (dismissed.Length == 0)
        {
            // Returns the caller's list itself, not a copy, when nothing is dismissed.
            return entries;
        }
        return entries.Where(e => !dismissed.Contains(e.Version)).ToList();
    }

    private string PathFor(string accountKey) =>
        Path.Combine(_directory, $"{SanitizeAccountKey(accountKey)}.json");

    /// <summary>
    /// Every public call rereads the file; nothing is cached, so writes from another instance on
    /// the same directory are seen on the next call.
    /// </summary>
    private DismissState Load(string accountKey)
    {
        var path = PathFor(accountKey);
        if (!File.Exists(path))
        {
            return new DismissState();
        }
        try
        {
            // A JSON "null" body deserializes to null and is treated like a missing file.
            return JsonSerializer.Deserialize<DismissState>(File.ReadAllText(path)) ?? new DismissState();
        }
        catch (JsonException)
        {
            // Corrupt state file: reset rather than throw. Losing a dismissal just re-shows notes.
            return new DismissState();
        }
    }

    private void Save(string accountKey, DismissState state)
    {
        // Created lazily so reads never create the folder; only the first dismissal does.
        Directory.CreateDirectory(_directory);
        var json = JsonSerializer.Serialize(state, SerializerOptions);
        File.WriteAllText(PathFor(accountKey), json);
    }

    /// <summary>SHA256-hex prefix as the filename, so the raw account key never lands on disk in a path.</summary>
    private static string SanitizeAccountKey(string accountKey) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accountKey)))[..32];

    private static string DefaultDirectory() =>
        UserDataPaths.Combine("release-notes-dismissed");
}
