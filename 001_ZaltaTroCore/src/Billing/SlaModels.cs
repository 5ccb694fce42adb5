/*
 * Holds the immutable records that SlaClient fills from the SLA summary reply, plus SlaException,
 * which keeps the HTTP status code of a failed request beside its message.
 */
using System.Globalization;
using static ZaltaTro.Core.Fleet.WebParity;

namespace ZaltaTro.Core.Billing;

public record SlaDeviceSummary(
    int DeviceId,
    string DeviceName,
    string Ip,
    double SlaPercent,
    int TotalSamples,
    int OnlineSamples,
    int OfflineSamples,
    int Days,
    IReadOnlyList<SlaIncident> Incidents
)
{
    /// <summary>
    /// Formats the percent with Sla.FormatDevice and appends a percent sign, using invariant
    /// culture for the outer format.
    /// </summary>
    public string SlaPercentDisplay => string.Format(CultureInfo.InvariantCulture, "{0}%", Sla.FormatDevice(SlaPercent));
}

public record SlaIncident(string? Started, string? Resolved, double DurationMins);

public record SlaSummary(
    double? AvgSlaPercent,
    IReadOnlyList<SlaDeviceSummary> Devices,
    int TotalDevices,
    int Days,
    string? LastUpdated
);

public class SlaException : Exception
{
    public SlaException(int statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
