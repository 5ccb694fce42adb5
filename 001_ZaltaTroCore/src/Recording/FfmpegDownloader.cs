using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using ZaltaTro.Core.Infra;

namespace ZaltaTro.Core.Recording;

/// <summary>
/// Downloads a verified FFmpeg build (BtbN/FFmpeg-Builds, lgpl-shared) into a destination directory.
/// ffmpeg.exe needs avcodec/avformat/avutil/etc SIDE BY SIDE, so extraction copies the WHOLE bin/
/// directory's contents flat into the destination, not just ffmpeg.exe. Integrity is verified against
/// the SHA-256 published on the build's own GitHub Release API entry BEFORE extraction — never trust a
/// hash bundled with the file being checked.
/// </summary>
public static class FfmpegDownloader
{
    private const string ZipAssetName = "ffmpeg-master-latest-win64-lgpl-shared.zip";
    private const string BuildUrl = "https://github.com/BtbN/FFmpeg-Builds/releases/latest/download/" + ZipAssetName;
    private const string ReleaseManifestUrl = "https://api.github.com/repos/BtbN/FFmpeg-Builds/releases/latest";

    public static Task DownloadAsync(string destinationDirectory, CancellationToken cancellationToken = default) =>
        DownloadAsync(destinationDirectory, cancellationToken, httpMessageHandler: null);

    /// <summary>
    /// Mainline overload exposing the downloader's single underlying <see cref="HttpMessageHandler"/>
    /// seam (the fake-able WAN boundary) so its GitHub-API / asset-download / TLS failures can be
    /// exercised by hermetic tests without a real network round-trip to github.com.
    /// </summary>
    internal static async Task DownloadAsync(
        string destinationDirectory,
        CancellationToken cancellationToken,
        HttpMessageHandler? httpMessageHandler)
    {
        // Defense in depth: this extracts dozens of files named exactly like ffmpeg.exe's deps (avcodec-*,
        // avformat-*, ...) into destinationDirectory, and then copies ffmpeg.exe itself there. A caller
        // passing the app's own install directory (or its parent) would overwrite — and, since these
        // callers are .exe launches, could run — the app's own native/transitive dependencies.
        InstallDirectoryGuard.EnsureNotInstallDirectory(destinationDirectory);

        // Both temp names get a fresh GUID, so concurrent downloads never collide on the scratch
        // zip or extract folder, and the finally block can delete them without touching another
        // run's files.
        var tempZip = Path.Combine(Path.GetTempPath(), $"ffmpeg-{Guid.NewGuid():N}.zip");
        var tempExtract = Path.Combine(Path.GetTempPath(), $"ffmpeg-extract-{Guid.NewGuid():N}");
        try
        {
            // An injected handler is not disposed with the client (disposeHandler: false), so the
            // caller keeps ownership and can reuse or inspect it after this call.
            using var httpClient = httpMessageHandler is null
                ? new HttpClient()
                : new HttpClient(httpMessageHandler, disposeHandler: false);
            // GitHub's REST API rejects requests without a User-Agent header, so this must be set
            // before the release manifest is fetched.
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("ZaltaTro");

            string? expectedSha256;
            try
            {
                // The expected digest is fetched before any byte of the build is downloaded, so an
                // unverifiable build is never written to disk at all.
                expectedSha256 = await FetchExpectedSha256Async(httpClient, cancellationToken);
            }
            catch (Exception ex) when (
                ex is HttpRequestException or TaskCanceledException
                && !cancellationToken.IsCancellationRequested)
            {
                // github.com's API being unreachable here (no internet, a firewall block, a DNS failure,
                // a TLS error) is a local-environment failure, not an API contract violation —
                // name it correctly rather than the misleading generic "did not return a usable sha256
                // digest" reason below (which reads as "GitHub's API changed shape", not "this machine
                // can't reach it"). Genuine caller cancellation is deliberately left untouched so it still
                // propagates as an ordinary cancellation, not a provisioning failure.
                throw new FfmpegProvisioningException(
                    $"Could not reach GitHub's Release API at {ReleaseManifestUrl} to verify the " +
                    $"FFmpeg build before downloading it ({ex.GetType().Name}). " +
                    "This machine could not reach it; the camera and the network it is on are not implicated.",
                    ex);
            }

            // A null digest covers a non-success status, malformed JSON, a missing asset, or a
            // missing or blank digest field; all are treated as "cannot verify" and abort the
            // download.
            if (expectedSha256 is null)
            {
                throw new FfmpegProvisioningException(
                    "Could not verify the integrity of the FFmpeg build before downloading it (GitHub Release API at " +
                    $"{ReleaseManifestUrl} did not return a usable sha256 digest for \"{ZipAssetName}\" -- asset not " +
                    "found, or no digest field). Refusing to download and run an unverified binary. If this machine " +
                    "cannot reach GitHub's API, provision ffmpeg.exe offline instead (see FfmpegLocator's " +
                    "bundledProbeDirectories).");
            }

            try
            {
                await using (var fileStream = File.Create(tempZip))
                await using (var responseStream = await httpClient.GetStreamAsync(BuildUrl, cancellationToken))
                {
                    // The whole body is streamed to disk before hashing; a truncated transfer that
                    // still ends cleanly is caught by the checksum mismatch below rather than
                    // here.
                    await responseStream.CopyToAsync(fileStream, cancellationToken);
                }
            }
            catch (Exception ex) when (
                ex is HttpRequestException or TaskCanceledException or IOException
                && !cancellationToken.IsCancellationRequested)
            {
                // The same local-vs-code classification as the GitHub-API-unreachable guard above, for the
                // build download itself: the transfer failing or dying mid-stream (an IOException, e.g.
                // "Unable to read data from the transport connection") is reported against BuildUrl, the
                // actual failure site, not against ReleaseManifestUrl.
                throw new FfmpegProvisioningException(
                    $"Could not download the FFmpeg build from {BuildUrl} ({ex.GetType().Name}). " +
                    "This machine could not reach it; the camera and the network it is on are not implicated.",
                    ex);
            }

            // Hashing happens before extraction, so a tampered or corrupt archive is never
            // unpacked.
            var actualSha256 = await ComputeSha256Async(tempZip, cancellationToken);
            // The comparison ignores case because the computed hex is lowercase but the published
            // digest's case is taken as-is.
            if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new FfmpegProvisioningException(
                    $"Downloaded FFmpeg build failed checksum verification (expected {expectedSha256}, got {actualSha256}).");
            }

            ZipFile.ExtractToDirectory(tempZip, tempExtract);

            // The archive nests ffmpeg.exe under a build-named folder, so the search is recursive;
            // the first match defines which bin directory is copied.
            var extractedFfmpeg = Directory.GetFiles(tempExtract, "ffmpeg.exe", SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new FfmpegProvisioningException("Downloaded FFmpeg build did not contain ffmpeg.exe.");
            var extractedBinDirectory = Path.GetDirectoryName(extractedFfmpeg)
                ?? throw new FfmpegProvisioningException("Could not determine ffmpeg.exe's containing directory in the extracted build.");

            // Only the top level of ffmpeg.exe's directory is copied, flat, and existing files in
            // the destination are overwritten.
            foreach (var sourceFile in Directory.GetFiles(extractedBinDirectory))
            {
                File.Copy(sourceFile, Path.Combine(destinationDirectory, Path.GetFileName(sourceFile)), overwrite: true);
            }
        }
        finally
        {
            // Cleanup runs on success, failure and cancellation alike; the existence checks keep
            // it from throwing when a step failed before creating the file or folder.
            if (File.Exists(tempZip))
            {
                File.Delete(tempZip);
            }

            if (Directory.Exists(tempExtract))
            {
                Directory.Delete(tempExtract, recursive: true);
            }
        }
    }

    private static async Task<string?> FetchExpectedSha256Async(HttpClient httpClient, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await httpClient.GetAsync(ReleaseManifestUrl, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // Rate limiting or a missing release both land here as a non-success status and
                // become the "no usable digest" failure in the caller.
                return null;
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await System.Text.Json.JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

            if (!document.RootElement.TryGetProperty("assets", out var assetsElement) || assetsElement.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return null;
            }

            foreach (var asset in assetsElement.EnumerateArray())
            {
                if (!asset.TryGetProperty("name", out var nameElement) || nameElement.GetString() != ZipAssetName)
                {
                    continue;
                }

                // Once the named asset is found, a missing digest ends the search with null
                // instead of checking later entries.
                if (!asset.TryGetProperty("digest", out var digestElement))
                {
                    return null;
                }

                var digest = digestElement.GetString();
                if (string.IsNullOrWhiteSpace(digest))
                {
                    return null;
                }

                // The API reports digests like "sha256:<hex>"; the prefix is stripped so the bare
                // hex can be compared with the locally computed hash, and a digest without the
                // prefix is used unchanged.
                return digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
                    ? digest["sha256:".Length..]
                    : digest;
            }

            return null;
        }
        catch (System.Text.Json.JsonException)
        {
            // Only JSON parse errors are mapped to null; network and cancellation exceptions
            // propagate to the caller's classification.
            return null;
        }
    }

    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(filePath);
        var hashBytes = await SHA256.HashDataAsync(stream, cancellationToken);
        // Lowercase hex output, for example 64 characters for the 32-byte SHA-256, matches the
        // form compared above.
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }
}
