/*
 * Defines the data shape of a vendor compatibility report: device details, a session summary,
 * sessions, tested and deferred test cases. It also defines an exception that carries a numeric
 * status code from the vendor portal.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ZaltaTro.Core.Storage;

namespace ZaltaTro.Core.Vendor;

public record VendorReportSummary(
    int TotalSessions,
    int TotalMessagesReceived,
    string TopicPrefix,
    string Broker);

public record VendorReport(
    string VendorId,
    string MacAddress,
    string DeviceModel,
    VendorReportSummary Summary,
    IReadOnlyList<VendorTestSession> Sessions,
    IReadOnlyList<VendorTestCase> TestCases,
    IReadOnlyList<VendorDeferredTestCase> DeferredTestCases,
    string CompatibilityStatus);

/// <summary>
/// StatusCode is kept apart from the message so callers can branch on the code.
/// </summary>
public class VendorPortalException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}
