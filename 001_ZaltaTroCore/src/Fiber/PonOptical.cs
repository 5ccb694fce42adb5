using System.Collections.Generic;

namespace ZaltaTro.Core.Fiber;

/// <summary>
/// Per-PON-port optical levels plus the ONUs' Rx power fetched in one snapshot.
/// </summary>
public record PonOpticalResult(IReadOnlyList<PonOpticalPort> Ports, IReadOnlyList<OnuRxPower> OnuRx);

/// <summary>
/// One PON port's optical levels: Tx/Rx power, temperature, voltage and bias,
/// with the OLT's own status labels. Null values are readings not available.
/// </summary>
public record PonOpticalPort(
    string Port,
    double? TxPower,
    double? RxPower,
    double? Temperature,
    double? Voltage,
    double? TxBias,
    string TxStatus,
    string RxStatus);
