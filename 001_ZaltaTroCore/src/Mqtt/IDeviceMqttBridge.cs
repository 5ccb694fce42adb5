namespace ZaltaTro.Core.Mqtt;

/// <summary>
/// MQTT bridge for WAN device-status publishes.
/// </summary>
public interface IDeviceMqttBridge : IAsyncDisposable
{
    /// <summary>
    /// Connect before publishing; IsConnected reports the current state.
    /// </summary>
    Task ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes the device status for <c>category + "/" + mac</c>.
    /// </summary>
    Task PublishDeviceStatusAsync(string category, string mac, DeviceMqttSystemInfo systemInfo, CancellationToken cancellationToken = default);

    /// <summary>
    /// This value can go stale between the check and a publish.
    /// </summary>
    bool IsConnected { get; }
}
