using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Fleet;

/// <summary>The error raised for a rejected device-list call — carries an HTTP-status-shaped
/// <see cref="StatusCode"/> plus the message.</summary>
public class DeviceListException(int statusCode, string message) : Exception(message)
{
    /// <summary>HTTP-status-shaped code carried on the rejected call.</summary>
    public int StatusCode { get; } = statusCode;
}

/// <summary>One outcome row of a device verification run — a named step, its status string,
/// and a detail text.</summary>
public record DeviceVerifyStep(string Step, string Status, string Detail);

/// <summary>
/// The device verification result: the device id, the verified status, the stamp of when the
/// run settled, and the ordered steps.
/// </summary>
public record DeviceVerifyResult(
    int DeviceId,
    string VerifiedStatus,
    string VerifiedAt,
    IReadOnlyList<DeviceVerifyStep> Steps);
