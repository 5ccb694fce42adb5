using System.Text.Json;

namespace ZaltaTro.Core.Adoption;

/// <summary>Sidecar persistence for the most recent self-test: a local JSON file under
/// <c>%ProgramData%\ZaltaTro\</c>, granted <c>Users:Modify</c> by its first creator. A single value,
/// overwritten in place on every run — unlike trust conflicts, which are a pending queue rather than a
/// latest-status.</summary>
public sealed class AutoAdoptCanaryFileStore : IAutoAdoptCanaryStore
{
    /// <summary>
    /// This file shares the ZaltaTro folder with the trust-conflict file, so the two names must
    /// differ.
    /// </summary>
    public const string FileName = "canary-status.json";
    /// <summary>Consecutive-failure count at which <see cref="CanaryStatus.Degraded"/> flips on.
    /// The store only counts; it never clears this itself — only a success does.</summary>
    public const int DegradedThreshold = 3;
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly object _gate = new();

    public AutoAdoptCanaryFileStore() : this(DefaultFilePath()) { }

    public AutoAdoptCanaryFileStore(string filePath) => FilePath = filePath;

    public string FilePath { get; }

    public static string DefaultFilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ZaltaTro", FileName);

    public CanaryStatus Read()
    {
        lock (_gate)
        {
            return ReadUnlocked();
        }
    }

    public bool TryRecordRun(CanaryRunResult result, out string error)
    {
        error = string.Empty;
        lock (_gate)
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var fileExisted = File.Exists(FilePath);
                // An unreadable previous file reads as NeverRan, which restarts the failure streak
                // from that value.
                var previous = ReadUnlocked();
                // Any pass resets the streak to zero. With a threshold of 3, the streak goes fail
                // 1, fail 2, fail 3 and sets Degraded on the third failure.
                var consecutiveFailures = result.Passed ? 0 : previous.ConsecutiveFailures + 1;
                var status = new CanaryStatus(
                    result.RanAtUtc,
                    result.Passed,
                    result.Detail,
                    consecutiveFailures,
                    Degraded: consecutiveFailures >= DegradedThreshold);
                // The whole status is overwritten, so only the latest run and its streak are kept.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(status, Options));
                // Only the run that creates the file tries to grant Users:Modify; later runs leave
                // the ACL as it is.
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

    /// <summary>Caller holds <see cref="_gate"/>. A missing/garbled file means "nothing has ever run".</summary>
    private CanaryStatus ReadUnlocked()
    {
        try
        {
            if (!File.Exists(FilePath)) return CanaryStatus.NeverRan;
            var json = File.ReadAllText(FilePath);
            if (string.IsNullOrWhiteSpace(json)) return CanaryStatus.NeverRan;
            // A JSON null literal falls back to NeverRan, just like a missing or blank file.
            return JsonSerializer.Deserialize<CanaryStatus>(json, Options) ?? CanaryStatus.NeverRan;
        }
        catch (Exception)
        {
            return CanaryStatus.NeverRan;
        }
    }

    private void TryGrantUsersModify()
    {
        // Off Windows this returns without changing permissions.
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
            // Cosmetic: an existing or elevated-created file stays usable either way.
        }
    }
}

/// <summary>In-memory store with the same contract.</summary>
public sealed class InMemoryAutoAdoptCanaryStore : IAutoAdoptCanaryStore
{
    private CanaryStatus _status = CanaryStatus.NeverRan;

    public string FilePath => "(in-memory)";

    public CanaryStatus Read() => _status;

    public bool TryRecordRun(CanaryRunResult result, out string error)
    {
        error = string.Empty;
        // Same counting rule as the file store, sharing its threshold so that both stores flip
        // Degraded at the same count.
        var consecutiveFailures = result.Passed ? 0 : _status.ConsecutiveFailures + 1;
        _status = new CanaryStatus(
            result.RanAtUtc,
            result.Passed,
            result.Detail,
            consecutiveFailures,
            Degraded: consecutiveFailures >= AutoAdoptCanaryFileStore.DegradedThreshold);
        return true;
    }
}
