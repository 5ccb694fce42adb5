using System.IO;
using ZaltaTro.Core.Infra;

namespace ZaltaTro.Core.Recording;

/// <summary>
/// Thrown when ffmpeg.exe cannot be located after the best-effort auto-download. The inner
/// failure carries the original download/extract failure so the host can show the operator a
/// specific message instead of a generic recording/probe failure.
/// </summary>
public class FfmpegProvisioningException : Exception
{
    public FfmpegProvisioningException(string message) : base(message)
    {
    }

    /// <summary>
    /// The cause is stored in InnerFailure, not in Exception.InnerException, which stays null.
    /// </summary>
    public FfmpegProvisioningException(string message, Exception innerException) : this(message)
    {
        InnerFailure = innerException;
    }

    public Exception? InnerFailure { get; }
}

/// <summary>
/// Accepts an optional <paramref name="runDownload"/> delegate: when ffmpeg.exe is missing from the
/// bundled directories and the install directory, this downloads a build into the install
/// directory and re-probes. The downloader is injected so tests never hit the network.
/// </summary>
public class FfmpegLocator : IFfmpegLocator
{
    private readonly string _installDirectory;
    private readonly Func<string, CancellationToken, Task>? _downloader;
    private readonly IReadOnlyList<string> _bundledProbeDirectories;

    public FfmpegLocator(string downloadDirectory, Func<string, CancellationToken, Task>? runDownload)
        : this(downloadDirectory, runDownload, null)
    {
    }

    /// <param name="extraDirectories">
    /// Directories probed for <c>ffmpeg.exe</c> BEFORE falling back to
    /// <paramref name="downloadDirectory"/>. A bundled ffmpeg short-circuits before the
    /// <see cref="InstallDirectoryGuard"/> check, which exists to stop runtime downloads
    /// from landing in the install directory, not to hide bundled binaries.
    /// </param>
    public FfmpegLocator(string downloadDirectory, Func<string, CancellationToken, Task>? runDownload, IReadOnlyList<string>? extraDirectories)
    {
        _installDirectory = downloadDirectory;
        _downloader = runDownload;
        _bundledProbeDirectories = extraDirectories ?? Array.Empty<string>();
    }

    public async Task<string> GetFfmpegPathAsync(CancellationToken cancellationToken = default)
    {
        // Bundled copies first — a hit short-circuits the install-directory check entirely.
        foreach (var bundledDirectory in _bundledProbeDirectories)
        {
            // Blank entries are skipped because Path.Combine on whitespace would probe a relative
            // "ffmpeg.exe".
            if (string.IsNullOrWhiteSpace(bundledDirectory))
            {
                continue;
            }
            var bundledPath = Path.Combine(bundledDirectory, "ffmpeg.exe");
            if (File.Exists(bundledPath))
            {
                return bundledPath;
            }
        }

        // The guard runs only after all bundled probes miss. Its failure propagates before
        // anything is created or downloaded.
        InstallDirectoryGuard.EnsureNotInstallDirectory(_installDirectory);
        var expectedPath = Path.Combine(_installDirectory, "ffmpeg.exe");
        if (File.Exists(expectedPath))
        {
            return expectedPath;
        }

        // The directory is created before the download, so the downloader can write into it
        // directly.
        Directory.CreateDirectory(_installDirectory);
        // Constructed with a null downloader, there is nothing to provision with.
        if (_downloader is null)
        {
            throw new FfmpegProvisioningException($"ffmpeg.exe was not present at {expectedPath} and no downloader is configured.");
        }
        await _downloader(_installDirectory, cancellationToken);

        // A download that completes without error is not trusted. The file must actually exist
        // afterwards.
        if (!File.Exists(expectedPath))
        {
            throw new FfmpegProvisioningException($"ffmpeg.exe was not present at {expectedPath} after provisioning.");
        }

        return expectedPath;
    }
}
