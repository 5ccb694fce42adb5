/*
 * Immutable record of one collection of network and app state, taken at a single time. The
 * trailing parameters default to null, so callers can leave them out.
 */
namespace ZaltaTro.Core.Diagnostics;

public record DiagnosticsSnapshot(
    DateTimeOffset CollectedAtUtc,
    IReadOnlyList<NicSnapshot> Interfaces,
    string DefaultGatewayAddress,
    bool? GatewayReachable,
    string RouteTableText,
    string LogTail,
    FirewallCheckResult? FirewallStatus = null,
    bool? CloudReachable = null,
    long? CloudLatencyMs = null,
    AppVersionInfo? AppVersion = null,
    string? SettingsText = null);
