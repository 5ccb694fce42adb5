/*
 * Immutable records carry per-radio wireless settings and device-level system settings, with every
 * setting value held as a string.
 */
using System.Text.Json;

namespace ZaltaTro.Core.Config;

/// <summary>
/// Radioid, Channel, Power and the Vap list are required, and every other setting defaults to null
/// when omitted.
/// </summary>
public record RadioConfig(
    string Radioid,
    string Channel,
    string Power,
    System.Collections.Generic.IReadOnlyList<VapConfig> Vap,
    string? Phymode = null,
    string? TxpowerPercent = null,
    string? CountryCode = null,
    string? MaxSta = null,
    string? UserIsolate = null,
    string? ShortGi = null,
    string? BeaconInterval = null,
    string? CoverageThreshold = null,
    string? FragmentThreshold = null,
    string? RtsThreshold = null,
    string? Bandwidth = null);

public record DeviceSystemConfig(
    string? RebootEnable = null,
    string? RebootSchedule = null,
    string? WebPassword = null);
