namespace ZaltaTro.SyncAgent.Credentials;

/// <summary>
/// Thin abstraction over DPAPI (LocalMachine scope) so credential serialization
/// is testable on non-Windows platforms with a fake implementation.
/// </summary>
public interface IDataProtector
{
    /// <summary>
    /// Unprotect must reverse Protect exactly, because the store relies on that round trip.
    /// </summary>
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] ciphertext);
}
