namespace ZaltaTro.Core.SelfHealing;

/// <summary>
/// Self-healing の自動修繕対象デバイス。
/// </summary>
public record HealableDevice(
    int Id,
    string Name,
    string Ip,
    string DeviceType,
    string? Status,
    int? UplinkSwitchId = null,
    int? UplinkPort = null,
    string? SwitchName = null,
    string? SwitchIp = null);
