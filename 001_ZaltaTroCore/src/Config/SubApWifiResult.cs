/*
 * Records carry the radio settings returned for an AP with their source and last command, and a
 * request to push new settings.
 */
using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Config;

public record SubApWifiResult(
    string AcSn,
    string ApMac,
    System.Collections.Generic.IReadOnlyList<RadioConfig> Radios,
    string Source,
    string? EmptyReason,
    SubApLastCommandInfo? LastCommand);

public record SubApLastCommandInfo(
    string CommId,
    int? Status,
    DateTime? UpdatedAt);

/// <summary>
/// Only Radios is required; System defaults to null and RebootAfterApply to false.
/// </summary>
public record SubApWifiPushRequest(
    IReadOnlyList<RadioConfig> Radios,
    DeviceSystemConfig? System = null,
    bool RebootAfterApply = false);
