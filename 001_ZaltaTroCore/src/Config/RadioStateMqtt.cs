/*
 * Immutable records hold wireless settings per band and WAN settings; each three-band wrapper
 * holds one record apiece for Band2g, Band5g and Band6g, and records compare by value.
 */
namespace ZaltaTro.Core.Config;

public record SsidBandState(
    string Ssid,
    bool Hidden,
    bool Enabled,
    int VlanId,
    int MaxClients,
    bool ClientIsolation);

public record SecurityBandState(
    string Encryption,
    string Password,
    bool Isolation);

public record RadioState(RadioBandState Band2g, RadioBandState Band5g, RadioBandState Band6g);

public record SsidState(SsidBandState Band2g, SsidBandState Band5g, SsidBandState Band6g);

public record SecurityState(SecurityBandState Band2g, SecurityBandState Band5g, SecurityBandState Band6g);

/// <summary>
/// Every WAN field, Mtu included, is a string, so numbers and addresses are neither parsed nor
/// checked here.
/// </summary>
public record WanState(
    string WanType,
    string PppoeUser,
    string PppoePass,
    string StaticIp,
    string StaticNetmask,
    string StaticGateway,
    string Dns1,
    string Dns2,
    string Mtu);
