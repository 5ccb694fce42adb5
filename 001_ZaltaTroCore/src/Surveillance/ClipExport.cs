namespace ZaltaTro.Core.Surveillance;

/// <summary>Result of writing one clip to disk. The exporter reports truncation rather than leaving an invisible bad file.</summary>
public sealed record ClipExportResult(
    ClipExportOutcome Outcome,
    string? Path,
    long BytesWritten,
    long? ExpectedBytes,
    string? Detail = null)
{
    /// <summary>
    /// Unverifiable also leaves a file on disk, yet is not counted as complete.
    /// </summary>
    public bool IsComplete => Outcome == ClipExportOutcome.Written;
}

/// <summary>Deterministic export filename, e.g. ch20_20260713-155955-160011.h264; times are read from the given range, never the clip body.</summary>
public static class ClipExportFileName
{
    public static string For(int channel, DateTime? begin, DateTime? end, string? nvrFileName)
    {
        // Formatting uses the current culture and the DateTime's own kind; no time zone conversion
        // is applied.
        var start = begin.HasValue ? begin.Value.ToString("yyyyMMdd-HHmmss") : "unknown-start";
        // Only the end time of day is added, so a range crossing midnight keeps the begin date
        // alone.
        var stop = end.HasValue ? "-" + end.Value.ToString("HHmmss") : string.Empty;
        var ext = SafeExtension(nvrFileName);
        var stem = $"ch{channel}_{start}{stop}";
        return ext is null ? stem : stem + ext;
    }

    private static string? SafeExtension(string? nvrFileName)
    {
        if (string.IsNullOrWhiteSpace(nvrFileName)) return null;
        var dot = nvrFileName.LastIndexOf('.');
        if (dot < 0 || dot == nvrFileName.Length - 1) return null;
        // Only letters and digits survive, so separators or path characters in the device file
        // name cannot reach the output path.
        var ext = new string(nvrFileName[(dot + 1)..].ToCharArray().Where(char.IsLetterOrDigit).ToArray());
        // An extension longer than 8 characters after filtering is dropped entirely, leaving the
        // name without one.
        return ext.Length is > 0 and <= 8 ? "." + ext.ToLowerInvariant() : null;
    }
}

/// <summary>
/// Writes one NVR clip to a file: a plain GET of the download URL into the destination file, no decode or frame surgery.
/// </summary>
public sealed class ClipExporter
{
    private readonly HttpClient _http;

    public ClipExporter(HttpClient http) => _http = http ?? throw new ArgumentNullException(nameof(http));

    /// <summary>Writes url to destinationPath (.part then move on complete success). Never overwrites unless asked. Truncation (fewer bytes than Content-Length) removes the .part and reports Truncated; an unknown declared size is written but marked unverifiable (Outcome Unverifiable).</summary>
    public async Task<ClipExportResult> ExportAsync(string url, string destinationPath, bool overwrite = false, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url)) return new ClipExportResult(ClipExportOutcome.NoUrl, null, 0, null);
        if (string.IsNullOrWhiteSpace(destinationPath)) return new ClipExportResult(ClipExportOutcome.Failed, null, 0, null, "destination path is empty");
        // This check happens before the download, so a file created meanwhile is still replaced by
        // the final move.
        if (!overwrite && File.Exists(destinationPath)) return new ClipExportResult(ClipExportOutcome.DestinationExists, destinationPath, 0, null);

        var partPath = destinationPath + ".part";
        long written = 0;
        long? expected = null;
        try
        {
            // ResponseHeadersRead lets the body stream to disk instead of buffering a whole clip
            // in memory.
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new ClipExportResult(ClipExportOutcome.Failed, null, 0, null, $"HTTP {(int)response.StatusCode}");
            expected = response.Content.Headers.ContentLength;

            // A bare file name has no directory part, so the current directory is used.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) is { Length: > 0 } directory ? directory : ".");
            await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var sink = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
                {
                    await sink.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    written += read;
                }
            }

            // A body longer than declared is also rejected, not only a short one.
            if (expected.HasValue && written != expected.Value)
            {
                TryDelete(partPath);
                return new ClipExportResult(ClipExportOutcome.Truncated, null, written, expected, $"got {written} of {expected.Value} declared bytes");
            }
            if (!expected.HasValue)
            {
                File.Move(partPath, destinationPath, overwrite: true);
                return new ClipExportResult(ClipExportOutcome.Unverifiable, destinationPath, written, null, "server declared no Content-Length; completeness unverifiable");
            }
            // The destination is replaced only after the byte count matches, so a partial download
            // never occupies the final name.
            File.Move(partPath, destinationPath, overwrite: true);
            return new ClipExportResult(ClipExportOutcome.Written, destinationPath, written, expected);
        }
        catch (OperationCanceledException)
        {
            // Cancellation removes the partial file but is rethrown rather than reported as
            // Failed.
            TryDelete(partPath);
            throw;
        }
        catch (Exception ex)
        {
            TryDelete(partPath);
            // Only the exception type name is reported; the message is not included.
            return new ClipExportResult(ClipExportOutcome.Failed, null, written, expected, ex.GetType().Name);
        }
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
}
