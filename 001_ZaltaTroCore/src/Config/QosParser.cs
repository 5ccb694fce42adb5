/*
 * Immutable records carry QoS data: overall results with port and rate lists, update status
 * messages, and per-port settings.
 */
using System.Collections.Generic;

namespace ZaltaTro.Core.Config;

public record QosResult(
    int? Mode,
    int? Type,
    IReadOnlyList<QosPortResult> Ports,
    IReadOnlyList<QosRateResult> Rate);

public record QosUpdateResult(string? Status, string? MsgType, string? Msg);

/// <summary>
/// Nullable fields let unset values differ from false or zero.
/// </summary>
public record QosPortRow(
    int? Port, int? Cos, bool? State, bool? RemarkCos, bool? RemarkDscp,
    bool? IngressEnable, int? IngressRate, bool? EgressEnable, int? EgressRate);
