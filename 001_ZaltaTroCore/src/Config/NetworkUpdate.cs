namespace ZaltaTro.Core.Config;

// ----------------------------------------------------------------------------
// ConfigService 写入入参 record 族。
// 这些 record 只是薄封装/类型提示，**不验证**。
// null = 不写该 key。
// ----------------------------------------------------------------------------

/// <summary>WAN 段改动键。null=不写。</summary>
public record WanUpdate(
    string? WanType = null,
    string? PppoeUser = null,
    string? PppoePass = null,
    string? StaticIp = null,
    string? StaticNetmask = null,
    string? StaticGateway = null,
    string? Dns1 = null,
    string? Dns2 = null,
    string? Mtu = null);

/// <summary>LAN 段改动键。null=不写。</summary>
public record LanUpdate(
    string? Ip = null,
    string? Netmask = null,
    string? DhcpEnable = null,
    string? DhcpStart = null,
    string? DhcpEnd = null);

/// <summary>打包 WAN/LAN 改动的薄 record。</summary>
public record NetworkUpdate(
    WanUpdate? Wan = null,
    LanUpdate? Lan = null);

/// <summary>wifi_mesh 段。null=不写。</summary>
public record MeshUpdate(
    bool? Enabled = null,
    bool? BandSteering = null,
    bool? Roaming11r = null,
    bool? Roaming11k = null,
    bool? Roaming11v = null,
    int? RssiThreshold = null);

/// <summary>单 band 的当前快照/改动入参。</summary>
public record RadioBandState(
    bool Enabled,
    string Channel,
    string Bandwidth,
    string Txpower,
    int MaxClients,
    string Country,
    string PhyMode);
