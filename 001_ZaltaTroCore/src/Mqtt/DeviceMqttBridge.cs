using System.Text.Json;
using MQTTnet;
using MQTTnet.Protocol;

namespace ZaltaTro.Core.Mqtt;

/// <summary>
/// <see cref="IDeviceMqttBridge"/> over an MQTTnet client: publishes a device's system info,
/// as snake_case JSON, to <c>{category}/{mac}</c> at QoS 1 with the retain flag, so a
/// subscriber that arrives later still sees the latest status. Connect and publish failures
/// propagate to the caller.
/// </summary>
public sealed class DeviceMqttBridge : IDeviceMqttBridge
{
    private static readonly JsonSerializerOptions PayloadJson = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly IMqttClient _client;
    private readonly MqttClientOptions _options;

    /// <param name="client">The MQTTnet client, owned and disposed by the bridge.</param>
    /// <param name="options">Broker address, credentials and client id.</param>
    public DeviceMqttBridge(IMqttClient client, MqttClientOptions options)
    {
        _client = client;
        _options = options;
    }

    public bool IsConnected => _client.IsConnected;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (!_client.IsConnected)
        {
            await _client.ConnectAsync(_options, cancellationToken);
        }
    }

    public async Task PublishDeviceStatusAsync(string category, string mac, DeviceMqttSystemInfo systemInfo,
        CancellationToken cancellationToken = default)
    {
        var message = new MqttApplicationMessageBuilder()
            .WithTopic(category + "/" + mac)
            .WithPayload(JsonSerializer.SerializeToUtf8Bytes(systemInfo, PayloadJson))
            .WithContentType("application/json")
            .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
            .WithRetainFlag()
            .Build();
        await _client.PublishAsync(message, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        if (_client.IsConnected)
        {
            await _client.DisconnectAsync();
        }
        _client.Dispose();
    }
}
