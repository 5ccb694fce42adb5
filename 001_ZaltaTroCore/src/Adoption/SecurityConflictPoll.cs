using System.Text.Json;

namespace ZaltaTro.Core.Adoption;

/// <summary>Sidecar file store for trust conflicts. A first creator grants Users:Modify on the file so a
/// non-admin companion can later write. <see cref="ReadPending"/> never throws — a broken sidecar shows as
/// "no conflicts" rather than as a fault, because conflicts are advisory.</summary>
public sealed class AutoAdoptTrustConflictFileStore : IAutoAdoptTrustConflictStore
{
    /// <summary>
    /// The file sits directly under ZaltaTro in ProgramData, so this name must stay distinct from
    /// the other sidecar files in that folder.
    /// </summary>
    public const string FileName = "trust-conflicts.json";
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    /// <summary>
    /// Serializes read-modify-write within this instance only; two instances on the same path, or
    /// another process, can still interleave.
    /// </summary>
    private readonly object _gate = new();

    public AutoAdoptTrustConflictFileStore() : this(DefaultFilePath()) { }

    public AutoAdoptTrustConflictFileStore(string filePath) => FilePath = filePath;

    public string FilePath { get; }

    public static string DefaultFilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ZaltaTro", FileName);

    public bool TryAdd(TrustConflictRecord record, out string error)
    {
        error = string.Empty;
        lock (_gate)
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Checked before the write so that only the call that creates the file attempts
                // the Users:Modify grant.
                var fileExisted = File.Exists(FilePath);
                // A garbled file reads as empty here, so the write below replaces it with just
                // this record.
                var all = ReadAllUnlocked();
                all.Add(record); // append; never overwrite existing entries
                File.WriteAllText(FilePath, JsonSerializer.Serialize(all, Options));
                // A grant failure is swallowed, so TryAdd still returns true with the file
                // written.
                if (!fileExisted) TryGrantUsersModify();
                return true;
            }
            catch (Exception ex)
            {
                error = $"{FilePath}: {ex.Message}";
                return false;
            }
        }
    }

    /// <summary>
    /// Returns the list in file order, which is append order; the in-memory store sorts by
    /// CreatedAtUtc instead.
    /// </summary>
    public IReadOnlyList<TrustConflictRecord> ReadPending()
    {
        lock (_gate)
        {
            return ReadAllUnlocked();
        }
    }

    public bool TryRemove(Guid id, out string error)
    {
        error = string.Empty;
        lock (_gate)
        {
            try
            {
                var all = ReadAllUnlocked();
                // Nothing matched, so the file is left as it is; a missing or unreadable file
                // counts as already removed.
                if (all.RemoveAll(r => r.Id == id) == 0) return true; // already gone is fine
                File.WriteAllText(FilePath, JsonSerializer.Serialize(all, Options));
                return true;
            }
            catch (Exception ex)
            {
                error = $"{FilePath}: {ex.Message}";
                return false;
            }
        }
    }

    /// <summary>Caller holds <see cref="_gate"/>. Any empty/wrong-schema file reads as "no conflicts".</summary>
    private List<TrustConflictRecord> ReadAllUnlocked()
    {
        try
        {
            if (!File.Exists(FilePath)) return new List<TrustConflictRecord>();
            var json = File.ReadAllText(FilePath);
            if (string.IsNullOrWhiteSpace(json)) return new List<TrustConflictRecord>();
            // A JSON null literal deserializes to null and is mapped to an empty list here.
            return JsonSerializer.Deserialize<List<TrustConflictRecord>>(json, Options) ?? new List<TrustConflictRecord>();
        }
        catch (Exception)
        {
            return new List<TrustConflictRecord>();
        }
    }

    private void TryGrantUsersModify()
    {
        // The ACL APIs exist only on Windows; elsewhere the file keeps the permissions it was
        // created with.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var info = new FileInfo(FilePath);
            var acl = info.GetAccessControl();
            var users = new System.Security.Principal.SecurityIdentifier(
                System.Security.Principal.WellKnownSidType.BuiltinUsersSid, domainSid: null);
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                users,
                System.Security.AccessControl.FileSystemRights.Modify,
                System.Security.AccessControl.AccessControlType.Allow));
            info.SetAccessControl(acl);
        }
        catch (Exception)
        {
            // Cosmetic: an existing or elevated-created file stays usable.
        }
    }
}

/// <summary>In-memory store with the same contract.</summary>
public sealed class InMemoryAutoAdoptTrustConflictStore : IAutoAdoptTrustConflictStore
{
    private readonly Dictionary<Guid, TrustConflictRecord> _records = new();

    public string FilePath => "(in-memory)";

    public bool TryAdd(TrustConflictRecord record, out string error)
    {
        error = string.Empty;
        // Keyed by Id, so a second add with the same Id replaces the entry, while the file store
        // would keep both.
        _records[record.Id] = record;
        return true;
    }

    public IReadOnlyList<TrustConflictRecord> ReadPending() =>
        _records.Values.OrderBy(r => r.CreatedAtUtc).ToList();

    public bool TryRemove(Guid id, out string error)
    {
        error = string.Empty;
        _records.Remove(id);
        return true;
    }
}
