using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Automation;

/// <summary>
/// One row of the chronological decision log.
/// </summary>
public record AutopilotStatusEntry(
    int Id,
    string Timestamp,
    string Action,
    int? DeviceId,
    string? DeviceName,
    string Severity,
    string Explanation,
    double Confidence,
    string Status,
    IReadOnlyList<string> Suggestions);

/// <summary>
/// Operator-tunable autopilot posture: the global pause switch, the
/// confidence threshold, optional quiet hours and optional per-site
/// overrides keyed by site id.
/// </summary>
public record AutopilotSettings(
    bool Paused,
    double ConfidenceThreshold,
    int? QuietHoursStart,
    int? QuietHoursEnd,
    IReadOnlyDictionary<string, AutopilotSiteOverride>? PerSite = null);

/// <summary>
/// Per-site autopilot override.
/// </summary>
public record AutopilotSiteOverride(bool Paused);

/// <summary>
/// A site under the operator's account: its id and its friendly name.
/// </summary>
public record AutopilotSite(int Id, string Name);

/// <summary>
/// A partial settings update; fields left null are not changed.
/// </summary>
public record AutopilotSettingsUpdate(
    bool? Paused = null,
    double? ConfidenceThreshold = null,
    int? QuietHoursStart = null,
    int? QuietHoursEnd = null,
    int? SiteId = null,
    bool ClearQuietHours = false);

/// <summary>
/// Error raised for a failed autopilot request; <see cref="StatusCode"/>
/// carries the HTTP status that was returned.
/// </summary>
public class AutopilotException : Exception
{
    /// <summary>
    /// The status code is fixed at construction and exposed read-only, so callers can branch on it
    /// without parsing the message text.
    /// </summary>
    public AutopilotException(int statusCode, string message)
        : base(message)
    {
        // Assigned after the base constructor has set the message, so a caught exception always
        // carries both the message and the status it was built with.
        StatusCode = statusCode;
    }

    /// <summary>
    /// Holds whatever integer the caller passed in; the constructor applies no range check, so
    /// values outside valid HTTP statuses are kept as given.
    /// </summary>
    public int StatusCode { get; }
}
