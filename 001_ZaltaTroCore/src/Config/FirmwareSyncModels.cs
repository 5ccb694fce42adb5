namespace ZaltaTro.Core.Config;

/// <summary>
/// One catalog file a sync would pull: new on the remote side, or changed since the local copy.
/// </summary>
public record FirmwareSyncPreviewEntry(
    string RemoteFilename,
    string? Model,
    string? Version);

/// <summary>
/// What a catalog sync would do, computed without pulling anything.
/// </summary>
public record FirmwareSyncPreview(
    IReadOnlyList<FirmwareSyncPreviewEntry> New,
    IReadOnlyList<FirmwareSyncPreviewEntry> Updated,
    int RemoteTotal,
    int LocalTotal);

/// <summary>
/// Outcome of the sync GC: files deleted and extraction folders removed.
/// </summary>
public record FirmwareGcResult(int FilesDeleted, int DirsRemoved);

/// <summary>
/// One file handled by a sync run. PromotedFirmwareId is null unless the file was promoted into
/// the catalog; the two hashes are null where a side was not read.
/// </summary>
public record FirmwareSyncRunFile(
    string RemoteFilename,
    string Status,
    int? PromotedFirmwareId,
    string? ArchiveSha256Local,
    string? ArchiveSha256Remote,
    string? ErrorDetail);

/// <summary>
/// A sync run with the files it handled.
/// </summary>
public record FirmwareSyncRunDetail(
    FirmwareSyncRunSummary Run,
    IReadOnlyList<FirmwareSyncRunFile> Files);

/// <summary>
/// A non-2xx answer from the firmware endpoints, with the HTTP status code.
/// </summary>
public class FirmwareException : Exception
{
    public FirmwareException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
