/*
 * Immutable records hold PoE port, time and LLDP settings, split into update records whose fields
 * default to null and result records that pair settings with a status, message type and message
 * text.
 */
using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Config;

/// <summary>
/// Port is the only required argument; any other setting may be left out and then stays null.
/// </summary>
public record PoePortUpdateRequest(
    int Port,
    bool? PortEnable = null,
    string? PortType = null,
    int? PortPowerLimit = null,
    bool? PortWatchDog = null);

public record PoePortResult(
    int? Port,
    bool? PortEnable,
    string? PortType,
    int? PortPowerLimit,
    bool? PortWatchDog);

public record PoeUpdateResult(string Status, string MsgType, string Msg);

public record TimeUpdate(int? Sntp = null, string? SrvHost = null, int? Port = null, int? Timezone = null);

public record TimeResult(int? Sntp, string? SrvHost, int? Port, int? Timezone, string Status, string MsgType, string Msg);

public record LldpUpdate(bool? LldpStatus = null, int? TlvAdvIntv = null, int? HoldMulti = null);
