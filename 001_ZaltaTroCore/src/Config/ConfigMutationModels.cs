/*
 * Nullable records describe per-band changes to radio, SSID and security settings. Each band holds
 * its own update record, and every field defaults to null, so a caller sets only the fields it
 * names.
 */
namespace ZaltaTro.Core.Config;

/// <summary>
/// Channel, Bandwidth, Txpower and Country are plain strings, so these types do not check their
/// format or range.
/// </summary>
public record RadioBandUpdate(
    bool? Enabled = null,
    string? Channel = null,
    string? Bandwidth = null,
    string? Txpower = null,
    int? MaxClients = null,
    string? Country = null);

public record RadioUpdate(
    RadioBandUpdate? Band2g = null,
    RadioBandUpdate? Band5g = null,
    RadioBandUpdate? Band6g = null);

public record SsidBandUpdate(
    string? Ssid = null,
    bool? Hidden = null,
    bool? Enabled = null,
    int? VlanId = null,
    int? MaxClients = null,
    bool? ClientIsolation = null);

public record SsidUpdate(
    SsidBandUpdate? Band2g = null,
    SsidBandUpdate? Band5g = null,
    SsidBandUpdate? Band6g = null);

public record SecurityBandUpdate(
    string? Encryption = null,
    string? Password = null,
    bool? Isolation = null);

public record SecurityUpdate(
    SecurityBandUpdate? Band2g = null,
    SecurityBandUpdate? Band5g = null,
    SecurityBandUpdate? Band6g = null);
