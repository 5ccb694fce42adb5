/*
 * Holds the record types for reporting a device's status: the request carries nullable device and
 * site ids, device details, reporter email, notes and a support-access flag that defaults to
 * false.
 */
namespace ZaltaTro.Core.Fleet;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Data.Sqlite;
using Velopack;
using ZaltaTro.Core.Licensing;

// ══════════════════════════════════════════════════
// Device report record
// ══════════════════════════════════════════════════

public record DeviceReportRequest(
    int? DeviceId,
    string DeviceName,
    string DeviceModel,
    string DeviceIp,
    string DeviceSn,
    int? SiteId,
    string StatusType,
    string ReporterEmail,
    string Notes,
    bool RequestSupportAccess = false);  // Remote assist flag

/// <summary>
/// Id is a string here, while the request's DeviceId and SiteId are nullable ints.
/// </summary>
public record DeviceReportResult(
    string Id,
    string StatusType);
