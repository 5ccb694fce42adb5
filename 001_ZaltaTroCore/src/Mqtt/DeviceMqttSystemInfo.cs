namespace ZaltaTro.Core.Mqtt;

/// <summary>System info a device reports.</summary>
public record DeviceMqttSystemInfo(
    string? Name,
    string? Model,
    string? Mac,
    string? Sn,
    string? FirmwareVersion,
    int UptimeSeconds,
    double CpuUse,
    double MemUse);
