using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Admin;

/// <summary>
/// Device support matrix: the supported categories plus the total and
/// V2 counts reported by the server.
/// </summary>
public record DeviceSupportMatrix(
    IReadOnlyList<DeviceSupportCategory> Categories,
    int Total,
    int V2Count
);

/// <summary>
/// Raised when the device-support endpoint answers with a non-success status.
/// </summary>
public class DeviceSupportException : Exception
{
    /// <summary>
    /// The status code is kept apart from the message so callers can branch on it without parsing
    /// the text.
    /// </summary>
    public DeviceSupportException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
