using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace ZaltaTro.Core.Preferences;

/// <summary>
/// File-backed implementation, defaulting to
/// <c>%ProgramData%\ZaltaTro\server.json</c>.
/// </summary>
public sealed class MachineServerConfigStore : IMachineServerConfigStore
{
    public const string FileName = "server.json";

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Case-insensitive matching lets the record's ServerBaseUrl property bind whatever casing the
    /// key was written with.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public MachineServerConfigStore()
        : this(DefaultFilePath())
    {
    }

    public MachineServerConfigStore(string filePath)
    {
        FilePath = filePath;
    }

    public string FilePath { get; }

    public static string DefaultFilePath()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ZaltaTro");
        return Path.Combine(dir, FileName);
    }

    /// <summary>
    /// Read the published <c>server_base_url</c> (null when the file is
    /// missing, unreadable or blank).
    /// </summary>
    public string? TryRead()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var cfg = JsonSerializer.Deserialize<MachineServerConfig>(
                File.ReadAllText(FilePath), ReadOptions);
            // A file holding JSON null, or a blank or whitespace URL, reads the same as a missing
            // file.
            return string.IsNullOrWhiteSpace(cfg?.ServerBaseUrl) ? null : cfg!.ServerBaseUrl;
        }
        catch (Exception)
        {
            // Any I/O or parse failure also folds into null, so callers cannot tell a corrupt file
            // from an absent one.
            return null;
        }
    }

    public bool TryWrite(string baseUrl, out string error)
    {
        // On success error is an empty string, never null.
        error = string.Empty;
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            // dir is empty for a bare file name, which means the current directory.
            // CreateDirectory is a no-op when the folder already exists.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // First create only: helpers mirror the new server_base_url into
            // their own user profile and need Users Modify access. Ongoing
            // writes skip this read-modify-write so a tech who deliberately
            // hardens the ACL keeps it hardened.
            var created = !File.Exists(FilePath);

            var payload = new MachineServerConfig(baseUrl);
            var json = JsonSerializer.Serialize(payload, WriteOptions);
            // Direct write — BaseUrlChanged can fire often, and a fixed
            // temp-file name plus rename races between overlapping writers.
            File.WriteAllText(FilePath, json);
            // The grant runs after the write so the file exists. A failed grant never fails the
            // write, which still returns true.
            if (created) TryGrantUsersModify();
            return true;
        }
        catch (Exception ex)
        {
            // The path is prefixed so the status panel's LastError names the file that failed.
            error = $"{FilePath}: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Grant BUILTIN\Users Modify on the file so helpers running as the
    /// unprivileged interactive user can refresh the file when the active
    /// deploy changes — the file lives in CommonApplicationData, which is
    /// admin-only by default, and helpers can't write back otherwise.
    /// Best-effort; on failure the file persists with admin-only ACLs.
    /// </summary>
    private void TryGrantUsersModify()
    {
        // The ACL APIs are Windows-only. On other systems the file keeps the permissions it was
        // created with.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var info = new FileInfo(FilePath);
            var acl = info.GetAccessControl();
            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            // AddAccessRule merges with the existing rules instead of replacing the ACL.
            acl.AddAccessRule(new FileSystemAccessRule(
                users,
                FileSystemRights.Modify,
                AccessControlType.Allow));
            info.SetAccessControl(acl);
        }
        catch (Exception)
        {
            // Best-effort.
        }
    }

    private sealed record MachineServerConfig(string ServerBaseUrl);
}
