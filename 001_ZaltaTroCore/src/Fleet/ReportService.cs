/*
 * Records for requesting performance reports, listing saved reports and holding a downloaded
 * report, with results carrying a success flag and error message.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Fleet;

public record PerformanceReportParams(
    string ReportType,
    int? DeviceId,
    string StartDate,
    string EndDate);

public record SavedReport(
    string Filename,
    string ReportType,
    string DateRange,
    string GeneratedAt,
    double SizeKb);

public record SavedReportsResult(
    IReadOnlyList<SavedReport> Reports,
    bool Success = true,
    string? ErrorMessage = null)
{
    /// <summary>
    /// A failure still carries an empty list, so callers can read Reports without a null check.
    /// </summary>
    public static SavedReportsResult Empty(string errorMessage) =>
        new(Array.Empty<SavedReport>(), false, errorMessage);
}

public record PerformanceReportBlob(
    byte[]? Bytes,
    string? Filename,
    bool Success = true,
    string? ErrorMessage = null)
{
    /// <summary>
    /// A failure gives a zero-length byte array rather than null Bytes, but leaves Filename null.
    /// </summary>
    public static PerformanceReportBlob Empty(string errorMessage) =>
        new(Array.Empty<byte>(), null, false, errorMessage);
}
