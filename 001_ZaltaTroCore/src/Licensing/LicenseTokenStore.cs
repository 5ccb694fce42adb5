using System;
using System.IO;

namespace ZaltaTro.Core.Licensing;

/// <summary>
/// Reads the signed license token from the on-disk path
/// <c>{CommonApplicationData}/ZaltaTro/license.token</c>.
///
/// The store does not verify or interpret the token — it just hands the string to
/// <see cref="ILicenseVerifier"/>, which owns all cryptographic trust.
/// </summary>
public sealed class LicenseTokenStore : ILicenseTokenStore
{
    /// <summary>Bare file name of the token file.</summary>
    public const string FileName = "license.token";

    public LicenseTokenStore()
        : this(DefaultFilePath())
    {
    }

    public LicenseTokenStore(string filePath) => FilePath = filePath;

    public string FilePath { get; }

    /// <summary>The common application data directory + ZaltaTro + FileName.</summary>
    public static string DefaultFilePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZaltaTro", FileName);

    /// <summary>
    /// Returns null for a missing file, a blank file or any read failure, so callers see one
    /// absence case. Surrounding whitespace and newlines are trimmed off.
    /// </summary>
    public string? TryReadToken()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;

            var raw = File.ReadAllText(FilePath).Trim();
            return string.IsNullOrWhiteSpace(raw) ? null : raw;
        }
        catch (Exception)
        {
            // Unreadable store (permission, transient IO) is "no usable token" — the
            // verifier classifies the absence as Unlicensed rather than the host crashing.
            return null;
        }
    }
}
