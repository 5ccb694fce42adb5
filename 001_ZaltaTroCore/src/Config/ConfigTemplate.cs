namespace ZaltaTro.Core.Config;

/// <summary>
/// Шаблон конфигурирования модели устройства.
/// </summary>
public record ConfigTemplate(
    int Id, string Model, string DeviceType, int DefaultPort,
    string DefaultUsername, string DefaultPassword, string LoginProtocol,
    string? Vendor,
    IReadOnlyList<string> ConfigCapabilities,
    string? Notes, bool AutoApply,
    int? OwnerId, bool CanEdit,
    // Дефолтные значения для конфигурирования устройств этой модели
    string? Wifi2gSsid, string? Wifi2gPassword, string? Wifi2gChannel,
    string? Wifi2gEncryption, string? Wifi2gHidden, string? Wifi2gBandwidth, string? Wifi2gRadio,
    string? Wifi5gSsid, string? Wifi5gPassword, string? Wifi5gChannel,
    string? Wifi5gEncryption, string? Wifi5gHidden, string? Wifi5gBandwidth, string? Wifi5gRadio,
    string? Wifi2gTxPower, string? Wifi5gTxPower,
    string? Wifi2gBeacon, string? Wifi5gBeacon,
    string? Wifi2gMaxClients, string? Wifi5gMaxClients,
    string? TimeRebootEnabled, string? TimeRebootCron,
    string? DevicePassword);  // пароль на доступ к устройству
