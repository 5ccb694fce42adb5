using System;

namespace ZaltaTro.Core.Fiber;

/// <summary>
/// One point of an ONU's power history: optical levels plus bias/temperature.
/// Null values are readings that are not available for that point.
/// </summary>
public record PowerTrendPoint(
    string RecordedAt,
    double? RxPower,
    double? TxPower,
    double? BiasMa,
    double? Temperature);

/// <summary>Error reported by the PON service, carrying its status code.</summary>
public class PonException : Exception
{
    /// <summary>
    /// StatusCode is set only here, so every PonException carries the service's code alongside the
    /// message passed to Exception.
    /// </summary>
    public PonException(int statusCode, string message) : base(message) => StatusCode = statusCode;

    /// <summary>
    /// Read-only after construction; callers can branch on it instead of parsing the message.
    /// </summary>
    public int StatusCode { get; }
}
