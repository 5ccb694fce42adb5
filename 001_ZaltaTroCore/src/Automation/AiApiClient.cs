using System.Net.Http.Json;
using System.Text.Json;

namespace ZaltaTro.Core.Automation;

// Why: typed records for the AI predictions panel.
public record AiPrediction(
    int Id,
    string DeviceType,
    int? DeviceId,
    string? DeviceName,
    string? Ip,
    string MetricName,
    double? CurrentValue,
    double? ThresholdValue,
    string? TrendDirection,
    string PredictedBreachAt,
    string Severity,
    string? Message,
    bool IsActive,
    string CreatedAt,
    string UpdatedAt);

// Why: an "exception" type that carries the HTTP status code of the failed request.
public class AiEventsException : Exception
{
    /// <summary>
    /// Holds the failed request's HTTP status so callers can branch on the code instead of parsing
    /// the message text.
    /// </summary>
    public int StatusCode { get; }
    /// <summary>
    /// The message goes to the base Exception unchanged; only the status is kept here.
    /// </summary>
    public AiEventsException(int statusCode, string message) : base(message) => StatusCode = statusCode;
}
