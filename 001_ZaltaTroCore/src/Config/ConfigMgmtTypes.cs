namespace ZaltaTro.Core.Config;

/// <summary>Result of a configuration restore — the newly-versioned config.</summary>
public record ConfigRestoreResult(
    string Message, int NewVersion, bool Applied,
    string? PushResultStatus, string? PushResultRaw = null,
    int? RollbackTaskId = null, string? RollbackVerification = null);

/// <summary>Optional request body for restore.</summary>
public record ConfigRestoreRequest(bool ApplyToDevice = true);

/// <summary>A device's configuration rendered as a terse QR string.</summary>
public record ConfigQrExportResult(int DeviceId, int Version, string QrBase64, bool Truncated);

/// <summary>Bulk .bind import summary.</summary>
public record ConfigImportResult(string Message, int Count);

/// <summary>JSON import summary.</summary>
public record ConfigImportJsonResult(string Message);

/// <summary>All-configs-as-JSON export.</summary>
public record ConfigExportAllResult(string Json, int Count);

/// <summary>
/// Write-path failure carrying an HTTP-equivalent status code
/// (404 unknown device, 500 revise failure, …). Callers map
/// <see cref="StatusCode"/> straight to a Problem result.
/// </summary>
public class ConfigMgmtException : Exception
{
    /// <summary>HTTP-equivalent status: 404 not-found, 500 server failure.</summary>
    public int StatusCode { get; }

    /// <summary>Creates an exception with the given status code and message.</summary>
    public ConfigMgmtException(int statusCode, string message) : base(message) => StatusCode = statusCode;
}

/// <summary>Outcome of a firmware upload, including checksum verification.</summary>
public record FirmwareUploadResult(
    int Id, string Model, string Version, string Filename, string Url,
    long FileSize, string Checksum, string Sha256Checksum, bool ChecksumVerified);
