using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace ZaltaTro.SyncAgent.Credentials;

/// <summary>
/// Windows DPAPI implementation using the LocalMachine scope so the service
/// account (LocalSystem) can decrypt bundles written by an installer running
/// in the user's session.
/// </summary>
[SupportedOSPlatform("windows")]
public class DpapiLocalMachineDataProtector : IDataProtector
{
    /// <summary>
    /// No optional entropy is passed, so any process on this machine can unprotect the file.
    /// Bundles written elsewhere cannot be decrypted here.
    /// </summary>
    public byte[] Protect(byte[] plaintext) => ProtectedData.Protect(plaintext, null, DataProtectionScope.LocalMachine);
    public byte[] Unprotect(byte[] ciphertext) => ProtectedData.Unprotect(ciphertext, null, DataProtectionScope.LocalMachine);
}
