using System.Text.Json;

namespace ZaltaTro.Core.Config;

/// <summary>Typed result of <see cref="VlanTestOps.GetVlanMembershipPort"/>.</summary>
public record VlanMembershipPortResult(
    int? Port,
    int? Pvid,
    int? Mode);

/// <summary>Typed result of <see cref="VlanTestOps.UpdateVlanMembershipPvid"/>.</summary>
public record VlanMembershipUpdateResult(
    string Status,
    string MsgType,
    string Msg);

/// <summary>The MAC table (<see cref="SwitchTestOps.GetMacTable"/>) — aging time plus the dynamic and
/// static MAC lists, each entry passed through untyped.</summary>
public record MacTableResult(
    int? AgingTime,
    IReadOnlyList<JsonElement> Dynamic,
    IReadOnlyList<JsonElement> Static);

/// <summary>Result of <see cref="SwitchTestOps.UpdateMacAgingTime"/>.</summary>
public record MacAgingUpdateResult(
    string Status,
    string MsgType,
    string Msg);

/// <summary>Request envelope for a host reachability ping (<see cref="MaintenanceTestOps.Ping"/>).</summary>
public record PingRequest(
    string Host,
    int Count = 4);

/// <summary>
/// Result of a host reachability ping — the raw ping output plus the parsed counters and
/// round-trip times.
/// </summary>
public record PingResult(
    string Host,
    int? Transmitted,
    int? Received,
    double? LossPct,
    double? RttMin,
    double? RttAvg,
    double? RttMax,
    string Output,
    bool? Success);

/// <summary>
/// Status block of <see cref="SystemConfigTestOps.SetDns"/> — the <c>state</c> and <c>hostname</c> fields.
/// </summary>
public record DnsUpdate(
    int? State = null,
    string? Hostname = null);
