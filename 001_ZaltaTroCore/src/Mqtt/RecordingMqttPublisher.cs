using System.Text.Json;
using MQTTnet;
using MQTTnet.Protocol;

namespace ZaltaTro.Core.Mqtt;

/// <summary>
/// <see cref="IRecordingMqttPublisher"/> over one long-lived MQTTnet client. Each notice goes
/// to <c>recording/{cameraMac}/{kind}</c> as a JSON object at QoS 1. Nothing here throws into
/// the Recorder: a publish while the broker is away is dropped and a reconnect is started in
/// the background, so a slow or unreachable broker never stalls the write path.
/// </summary>
public sealed class RecordingMqttPublisher : IRecordingMqttPublisher, IAsyncDisposable
{
    public const string TopicRoot = "recording";

    private readonly IMqttClient _client;
    private readonly string _host;
    private readonly int _port;
    private readonly RecordingMqttTransport _transport;
    private int _connecting;

    /// <param name="client">The MQTTnet client, owned by this publisher from now on.</param>
    /// <param name="host">The broker host; the cloud's MQTT host (<see cref="ServerEndpoint.MqttHost"/>) when null.</param>
    /// <param name="port">The broker port; 443 for secure WebSocket and 1883 for plain TCP when null.</param>
    /// <param name="transport">Secure WebSocket to the cloud, or plain TCP for a direct-LAN broker.</param>
    public RecordingMqttPublisher(IMqttClient client, string? host = null, int? port = null,
        RecordingMqttTransport transport = RecordingMqttTransport.WebSocketSecure)
    {
        _client = client;
        _host = host ?? ServerEndpoint.MqttHost;
        _transport = transport;
        _port = port ?? (transport == RecordingMqttTransport.PlainTcp ? 1883 : 443);
    }

    public bool IsConnected => _client.IsConnected;

    /// <summary>
    /// Connects to the broker; returns quietly when it cannot be reached (the next publish tries
    /// again). Only one connect runs at a time.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (_client.IsConnected || Interlocked.Exchange(ref _connecting, 1) == 1)
        {
            return;
        }

        try
        {
            var builder = new MqttClientOptionsBuilder()
                .WithClientId($"recorder-{Environment.MachineName}-{Guid.NewGuid():N}")
                .WithCleanSession();
            builder = _transport == RecordingMqttTransport.PlainTcp
                ? builder.WithTcpServer(_host, _port)
                : builder.WithWebSocketServer(o => o.WithUri($"wss://{_host}:{_port}/mqtt"))
                    .WithTlsOptions(o => o.UseTls());
            await _client.ConnectAsync(builder.Build(), cancellationToken);
        }
        catch (Exception)
        {
            // Unreachable broker: recording goes on without notices.
        }
        finally
        {
            Volatile.Write(ref _connecting, 0);
        }
    }

    public Task PublishClipMetadataAsync(string cameraMac, string segmentPath, DateTime startedAtUtc, DateTime closedAtUtc,
        CancellationToken cancellationToken = default) =>
        PublishAsync(cameraMac, "clip_metadata", new
        {
            cameraMac,
            segmentPath,
            startedAtUtc = startedAtUtc.ToString("O"),
            closedAtUtc = closedAtUtc.ToString("O"),
        }, cancellationToken);

    public Task PublishDetectionEventAsync(string cameraMac, string segmentPath, double timestampOffsetSeconds, string className,
        float confidence, float boxX, float boxY, float boxWidth, float boxHeight, CancellationToken cancellationToken = default) =>
        PublishAsync(cameraMac, "detection_event", new
        {
            cameraMac,
            segmentPath,
            timestampOffsetSeconds,
            className,
            confidence,
            boxX,
            boxY,
            boxWidth,
            boxHeight,
        }, cancellationToken);

    public Task PublishNasBackupCompletedAsync(string cameraMac, string segmentPath, string nasRelativePath,
        CancellationToken cancellationToken = default) =>
        PublishAsync(cameraMac, "nas_backup", new { cameraMac, segmentPath, nasRelativePath }, cancellationToken);

    private async Task PublishAsync(string cameraMac, string kind, object payload, CancellationToken cancellationToken)
    {
        if (!_client.IsConnected)
        {
            _ = ConnectAsync();
            return;
        }

        try
        {
            var message = new MqttApplicationMessageBuilder()
                .WithTopic($"{TopicRoot}/{cameraMac}/{kind}")
                .WithPayload(JsonSerializer.SerializeToUtf8Bytes(payload))
                .WithContentType("application/json")
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .Build();
            await _client.PublishAsync(message, cancellationToken);
        }
        catch (Exception)
        {
            // Fire-and-forget contract: a lost notice must not reach the Recorder.
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_client.IsConnected)
            {
                await _client.DisconnectAsync();
            }
        }
        catch (Exception)
        {
        }
        _client.Dispose();
    }
}
