namespace ZaltaTro.Core.Licensing;

/// <summary>
/// Locates the activation token a client app has cached on disk.
/// </summary>
public interface ILicenseTokenStore
{
    /// <summary>Absolute path of the cached token file this store reads (for display/diagnostics).</summary>
    string FilePath { get; }

    /// <summary>
    /// Best-effort read of the raw signed token string. Null when no source holds a usable
    /// (non-empty, non-whitespace) value.
    /// </summary>
    string? TryReadToken();
}
