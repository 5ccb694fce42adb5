/*
 * Persists an API token, a site id and a VPN client id as three separate Windows generic
 * credentials, each stored as UTF-16 bytes under its own target name. Every save copies the
 * encoded value into an unmanaged buffer, hands it to CredWrite and frees the buffer afterwards.
 * Every load calls CredRead, copies the blob out of the native structure, decodes it and releases
 * the native buffer with CredFree. Clearing one value leaves the other two in place.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ZaltaTro.Core.Auth;

/// <summary>
/// Thin interface for credential persistence so the Windows Credential Manager
/// implementation can be swapped out in tests or non-Windows hosts.
/// </summary>
public interface ICredentialStore
{
    void SaveToken(string token);
    string? LoadToken();
    void ClearToken();

    /// <summary>
    /// The site id is kept apart from the token, so signing out with ClearToken does not forget the
    /// selected site unless ClearSiteId is also called.
    /// </summary>
    void SaveSiteId(int siteId);
    int? LoadSiteId();
    void ClearSiteId();

    void SaveVpnClientId(int clientId);
    int? LoadVpnClientId();
    void ClearVpnClientId();
}

/// <summary>
/// Windows Credential Manager (CredWrite / CredRead / CredDelete) P/Invoke
/// wrapper. Stores API tokens under the target name "ZaltaTro/ApiToken".
/// </summary>
public class WindowsCredentialStore : ICredentialStore
{
    /// <summary>
    /// Each target name is one independent credential; changing a name makes previously saved
    /// values unreachable by the matching Load method.
    /// </summary>
    private const string TargetName = "ZaltaTro/ApiToken";
    private const string SiteIdTargetName = "ZaltaTro/SiteId";
    private const string VpnClientIdTargetName = "ZaltaTro/VpnClientId";

    private const int CRED_TYPE_GENERIC = 1;
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;

    /// <summary>
    /// Field order and types must mirror the native CREDENTIAL structure, because PtrToStructure
    /// and CredWrite read it by position; Unicode marshals the string fields as UTF-16 pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias;
        public string UserName;
    }

    /// <summary>
    /// SetLastError lets the thrown exception report the Win32 error code that CredWrite left
    /// behind.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredWrite", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredRead", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credentialPtr);

    [DllImport("advapi32.dll", EntryPoint = "CredDelete", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    /// <summary>
    /// Only pointers returned by CredRead are passed here; every Load method calls it in a finally
    /// block.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
    private static extern void CredFree(IntPtr buffer);

    public void SaveToken(string token)
    {
        // No terminator is stored: "abc" becomes 6 bytes and a blob size of 6, and LoadToken
        // decodes with the same encoding, so both sides must change together.
        var bytes = Encoding.Unicode.GetBytes(token);
        var ptr = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, ptr, bytes.Length);

            // Flags, Comment and Attributes stay at their defaults; writing again with the same
            // target and type replaces the stored value.
            var cred = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = TargetName,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = ptr,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = "ZaltaTro"
            };

            if (!CredWrite(ref cred, 0))
            {
                throw new InvalidOperationException(
                    $"CredWrite failed: {Marshal.GetLastWin32Error()}");
            }
        }
        finally
        {
            // Runs whether CredWrite succeeds or throws, so the copied bytes never outlive the
            // call.
            Marshal.FreeHGlobal(ptr);
        }
    }

    public string? LoadToken()
    {
        // Any CredRead failure, not just a missing credential, is reported as null rather than an
        // exception.
        if (!CredRead(TargetName, CRED_TYPE_GENERIC, 0, out var ptr))
        {
            return null; // Not found or access denied
        }

        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            // The blob length comes from the native structure, so exactly the bytes that were
            // saved are copied back.
            var bytes = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, (int)cred.CredentialBlobSize);
            return Encoding.Unicode.GetString(bytes);
        }
        finally
        {
            CredFree(ptr);
        }
    }

    /// <summary>
    /// The CredDelete result is discarded, so clearing a credential that was never saved does
    /// nothing and raises nothing.
    /// </summary>
    public void ClearToken() => CredDelete(TargetName, CRED_TYPE_GENERIC, 0);

    public void SaveSiteId(int siteId)
    {
        // The id is stored as decimal text, so 42 becomes "42", 4 bytes, and LoadSiteId parses it
        // back.
        var bytes = Encoding.Unicode.GetBytes(siteId.ToString());
        var ptr = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, ptr, bytes.Length);

            var cred = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = SiteIdTargetName,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = ptr,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = "ZaltaTro"
            };

            if (!CredWrite(ref cred, 0))
            {
                throw new InvalidOperationException(
                    $"CredWrite failed: {Marshal.GetLastWin32Error()}");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    public int? LoadSiteId()
    {
        if (!CredRead(SiteIdTargetName, CRED_TYPE_GENERIC, 0, out var ptr))
        {
            return null;
        }

        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            var bytes = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, (int)cred.CredentialBlobSize);
            // Text that does not parse as an int yields null, the same result as a missing
            // credential.
            return int.TryParse(Encoding.Unicode.GetString(bytes), out var siteId) ? siteId : null;
        }
        finally
        {
            CredFree(ptr);
        }
    }

    public void ClearSiteId() => CredDelete(SiteIdTargetName, CRED_TYPE_GENERIC, 0);

    public void SaveVpnClientId(int clientId)
    {
        // Same storage format as the site id, under the VPN client target.
        var bytes = Encoding.Unicode.GetBytes(clientId.ToString());
        var ptr = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            var cred = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = VpnClientIdTargetName,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = ptr,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = "ZaltaTro"
            };

            if (!CredWrite(ref cred, 0))
            {
                throw new InvalidOperationException(
                    $"CredWrite failed: {Marshal.GetLastWin32Error()}");
            }
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    public int? LoadVpnClientId()
    {
        if (!CredRead(VpnClientIdTargetName, CRED_TYPE_GENERIC, 0, out var ptr))
        {
            return null;
        }

        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            var bytes = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, (int)cred.CredentialBlobSize);
            // A non-numeric blob returns null instead of throwing.
            return int.TryParse(Encoding.Unicode.GetString(bytes), out var clientId) ? clientId : null;
        }
        finally
        {
            CredFree(ptr);
        }
    }

    public void ClearVpnClientId() => CredDelete(VpnClientIdTargetName, CRED_TYPE_GENERIC, 0);
}
