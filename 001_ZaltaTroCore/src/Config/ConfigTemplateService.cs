/*
 * Declares two immutable positional records that only carry data: one holds the settings for
 * creating a configuration template, with defaults for most fields, and one holds the per-device
 * outcome of applying a template.
 */
namespace ZaltaTro.Core.Config;

/// <summary>
/// Only Model and DeviceType are required; a caller that omits the rest gets the string defaults
/// shown, while fields that default to null stay null.
/// </summary>
public record ConfigTemplateCreate(
    string Model,
    string DeviceType,
    int DefaultPort = 80,
    string DefaultUsername = "admin",
    string DefaultPassword = "admin",
    string LoginProtocol = "http",
    IReadOnlyList<string>? ConfigCapabilities = null,
    string? Notes = null,
    bool AutoApply = false,
    string? Wifi2gSsid = null, string? Wifi2gPassword = null, string? Wifi2gChannel = "auto", string? Wifi2gEncryption = "psk2", string? Wifi2gHidden = "0", string? Wifi2gBandwidth = "40", string? Wifi2gRadio = "1",
    string? Wifi5gSsid = null, string? Wifi5gPassword = null, string? Wifi5gChannel = "auto", string? Wifi5gEncryption = "psk2", string? Wifi5gHidden = "0", string? Wifi5gBandwidth = "80", string? Wifi5gRadio = "1",
    string? Wifi2gTxPower = "100", string? Wifi5gTxPower = "100",
    string? Wifi2gBeacon = "100", string? Wifi5gBeacon = "100",
    string? Wifi2gMaxClients = null, string? Wifi5gMaxClients = null,
    string? TimeRebootEnabled = "0", string? TimeRebootCron = null,
    string? DevicePassword = null);

/// <summary>
/// As a record, two results with equal DeviceId, Name, Status and Detail compare equal.
/// </summary>
public record ConfigTemplateApplyResult(int DeviceId, string Name, string Status, string Detail);
