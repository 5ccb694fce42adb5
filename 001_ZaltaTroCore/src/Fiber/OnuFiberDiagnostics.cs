namespace ZaltaTro.Core.Fiber;

/// <summary>
/// RX power reading for a single ONU.
/// <paramref name="RxPower"/> is in dBm; <c>null</c> means no reading available.
/// </summary>
public record OnuRxPower(
    string PonPort,
    int OnuId,
    double? RxPower,
    string Status);

/// <summary>
/// Parsed result of <c>show ont optical-info</c>.
/// Maps CLI XML element <c>show-ont-optical-info-out</c>:
/// each <c>onu-optical</c> element holds fields directly (no sub-container).
/// </summary>
public record OnuOpticalInfoResult(
    IReadOnlyList<OnuOpticalInfoEntry> OnuOptical,
    bool Unavailable,
    string? UnavailableReason);

/// <summary>
/// A single ONU's optical diagnostics as reported by the CLI.
/// Corresponds to one <c>onu-optical</c> element inside
/// <c>show-ont-optical-info-out</c>. All dBm fields are nullable because
/// the CLI may omit them for ONUs that do not report them.
/// </summary>
public record OnuOpticalInfoEntry(
    string PonPort,
    int OnuId,
    double? RxPowerOnuSide,
    double? RxPowerOltSide,
    double? TxPower,
    double? Temperature,
    double? Voltage,
    double? BiasCurrent);
