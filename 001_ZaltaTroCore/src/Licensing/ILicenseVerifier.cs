namespace ZaltaTro.Core.Licensing;

/// <summary>
/// Verifies a License Center signed token (<c>AC1.&lt;base64url(payload)&gt;.&lt;base64url(sig)&gt;</c>).
/// </summary>
public interface ILicenseVerifier
{
    /// <summary>
    /// now is passed in rather than read from the clock, so results are repeatable for a given
    /// time.
    /// </summary>
    LicenseResult Verify(string? token, DateTimeOffset now);
}
