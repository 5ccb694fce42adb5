/*
 * Runs the recording notice publisher against a real mosquitto broker started on a loopback port.
 * The Mosquitto helper writes a config file, starts the process and polls until the port accepts
 * TCP connections. It then hands out subscriber clients that queue each received topic and
 * payload. The first test feeds one finished segment and one partly written file through the
 * detection pipeline and a maintenance pass of the recording coordinator, then checks the clip,
 * detection and NAS backup notices. The second test publishes while no broker listens, then starts
 * one on that port and checks that later publishes reconnect and that the earlier notice is never
 * delivered.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using MQTTnet;
using ZaltaTro.Core.Mqtt;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Recording.Detection;
using ZaltaTro.Tests.Recording;
using ZaltaTro.Tests.Support;
using ZaltaTro.Tests.Surveillance;

namespace ZaltaTro.Tests.Mqtt;

/// <summary>Debian's mosquitto on a 127.0.0.1 port, anonymous, no persistence; killed on dispose.</summary>
internal sealed class Mosquitto : IDisposable
{
    /// <summary>
    /// Holds the generated config file; it is deleted on dispose, after the process is stopped.
    /// </summary>
    private readonly TempDir _dir = new();
    private Process _process = null!;

    public Mosquitto(int? port = null)
    {
        // mosquitto takes its port from its config, so the port is probed first; when another
        // socket takes it in between, mosquitto exits and, unless the test named the port,
        // starts again on another one.
        for (var attempt = 1; ; attempt++)
        {
            Port = port ?? Net.FreeTcpPort();
            File.WriteAllText(_dir["mosquitto.conf"], $"listener {Port} 127.0.0.1\nallow_anonymous true\npersistence false\n");
            _process = Process.Start(new ProcessStartInfo("/usr/sbin/mosquitto", $"-c \"{_dir["mosquitto.conf"]}\"")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            })!;
            var watch = Stopwatch.StartNew();
            // Waits until the port accepts a connection or the process exits, for instance because
            // another socket took the port after it was probed.
            while (!Accepts(Port) && !_process.HasExited)
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(10))
                    throw new InvalidOperationException("mosquitto did not start");
                Thread.Sleep(50);
            }
            // A process that is still running owns the listener; an exited one lost the port, so
            // the loop tries again on a newly probed port.
            if (!_process.HasExited) return;
            // A port named by the caller cannot change, so retrying would not help; otherwise five
            // attempts are made, and the error text from the last one is reported.
            if (port is not null || attempt == 5)
                throw new InvalidOperationException("mosquitto did not start: " + _process.StandardError.ReadToEnd());
            _process.Dispose();
        }
    }

    public int Port { get; private set; }

    private static bool Accepts(int port)
    {
        try
        {
            // A completed connect proves that something is listening, and the using closes the
            // probe connection right away.
            using var probe = new TcpClient();
            probe.Connect("127.0.0.1", port);
            return true;
        }
        catch (SocketException) { return false; }
    }

    /// <summary>A client subscribed to <paramref name="filter"/>, collecting what arrives.</summary>
    public async Task<(IMqttClient Client, ConcurrentQueue<(string Topic, string Payload)> Received)> SubscribeAsync(string filter)
    {
        var received = new ConcurrentQueue<(string, string)>();
        var client = new MqttClientFactory().CreateMqttClient();
        client.ApplicationMessageReceivedAsync += e =>
        {
            received.Enqueue((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
            return Task.CompletedTask;
        };
        // A unique client id keeps this subscriber from displacing other clients on the broker,
        // since MQTT drops an existing session that has the same id.
        await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", Port).WithClientId("test-" + Guid.NewGuid()).Build());
        await client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter(filter).Build());
        return (client, received);
    }

    public void Dispose()
    {
        // An InvalidOperationException from stopping the process is swallowed, so the temp
        // directory is still removed.
        try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        _process.Dispose();
        _dir.Dispose();
    }
}

public class RecordingMqttTests
{
    /// <summary>
    /// MAC of the test camera; its directory and file names use the same bytes joined by dashes.
    /// </summary>
    private const string Mac = "AA:BB:CC:00:00:03";

    [Fact]
    public async Task Segment_detection_and_nas_backup_notices_reach_the_broker_as_json()
    {
        using var broker = new Mosquitto();
        var (subscriber, received) = await broker.SubscribeAsync("recording/#");
        using var dir = new TempDir();
        var locator = TestFfmpeg.Locator(dir);
        // As the shell builds it over MQTTnet, here on the plain-TCP LAN path to the test's broker.
        var publisher = new RecordingMqttPublisher(new MqttClientFactory().CreateMqttClient(), "127.0.0.1", broker.Port, RecordingMqttTransport.PlainTcp);
        await publisher.ConnectAsync();
        Assert.True(publisher.IsConnected);

        var cameraDir = Path.Combine(dir["rec"], "AA-BB-CC-00-00-03");
        Directory.CreateDirectory(cameraDir);
        // The only clip_metadata notice must name this one-second clip; the newer file beside it
        // holds plain text and is not reported.
        var segment = TestFfmpeg.MakeClip(Path.Combine(cameraDir, "AA-BB-CC-00-00-03_20240101_100000.mp4"), 1);
        File.WriteAllText(Path.Combine(cameraDir, "AA-BB-CC-00-00-03_20240101_100500.mp4"), "being written");
        var store = new DetectionEventStore($"Data Source={dir["companion.db"]}");
        await store.EnsureInstalledAsync();
        var pipeline = new DetectionPipeline(new SegmentWatcher(), new FrameExtractor(locator), new PersonEveryFrameDetector(), store, publisher);
        // The coordinator gets the same publisher, so its NAS copy of the finished segment
        // produces the nas_backup notice checked below.
        var coordinator = new CameraRecordingCoordinator(dir["rec"], locator, () => new ProcessRunner(),
            new RecordingStorageManager(null), new NasBackupWriter(), 1_000_000_000L, dir["nas"], TimeSpan.FromMinutes(2),
            recordingMqttPublisher: publisher);

        await pipeline.RunOnceForCameraAsync(Mac, cameraDir);
        await coordinator.RunMaintenanceOnceAsync(Mac);

        // The backup notice comes from the last step, so once it arrives, the clip and detection
        // notices published before it are checked as well.
        Assert.True(await Net.WaitUntilAsync(() => received.Any(m => m.Topic.EndsWith("/nas_backup")), TimeSpan.FromSeconds(10)));
        var byKind = received.ToLookup(m => m.Topic);
        var clip = JsonDocument.Parse(Assert.Single(byKind[$"recording/{Mac}/clip_metadata"]).Payload).RootElement;
        Assert.Equal(segment, clip.GetProperty("segmentPath").GetString());
        var detection = JsonDocument.Parse(byKind[$"recording/{Mac}/detection_event"].First().Payload).RootElement;
        Assert.Equal("person", detection.GetProperty("className").GetString());
        // The detection is expected as a person at confidence 0.8, compared to three decimal
        // places.
        Assert.Equal(0.8, detection.GetProperty("confidence").GetDouble(), 3);
        var backup = JsonDocument.Parse(Assert.Single(byKind[$"recording/{Mac}/nas_backup"]).Payload).RootElement;
        // The NAS path is relative to the NAS root: the camera directory, then the file name.
        Assert.Equal("AA-BB-CC-00-00-03/AA-BB-CC-00-00-03_20240101_100000.mp4", backup.GetProperty("nasRelativePath").GetString());

        await publisher.DisposeAsync();
        await subscriber.DisconnectAsync();
    }

    [Fact]
    public async Task With_the_broker_away_notices_are_dropped_quietly_and_a_later_publish_reconnects()
    {
        // Nothing listens on this free port yet, so the first connect and publish cannot reach a
        // broker.
        var port = Net.FreeTcpPort();
        var publisher = new RecordingMqttPublisher(new MqttClientFactory().CreateMqttClient(), "127.0.0.1", port, RecordingMqttTransport.PlainTcp);

        await publisher.ConnectAsync();
        await publisher.PublishClipMetadataAsync(Mac, "lost.mp4", DateTime.UtcNow, DateTime.UtcNow);
        // Neither the failed connect nor the publish throws; the clip notice is dropped rather
        // than queued.
        Assert.False(publisher.IsConnected);

        using var broker = new Mosquitto(port);
        var (subscriber, received) = await broker.SubscribeAsync("recording/#");
        // The recorder keeps publishing; the first notice after the broker returns starts the reconnect.
        Assert.True(await Net.WaitUntilAsync(() =>
        {
            // Publishes are started without awaiting, over and over, until one of them reconnects;
            // any of their notices may arrive, which the later assertions allow.
            _ = publisher.PublishNasBackupCompletedAsync(Mac, "kept.mp4", "cam/kept.mp4");
            return publisher.IsConnected;
        }, TimeSpan.FromSeconds(10)));
        await publisher.PublishNasBackupCompletedAsync(Mac, "kept.mp4", "cam/kept.mp4");

        Assert.True(await Net.WaitUntilAsync(() => !received.IsEmpty, TimeSpan.FromSeconds(5)));
        // The notice sent while the broker was away is not replayed after the reconnect.
        Assert.DoesNotContain(received, m => m.Payload.Contains("lost.mp4"));
        Assert.All(received, m => Assert.Equal($"recording/{Mac}/nas_backup", m.Topic));
        await publisher.DisposeAsync();
        await subscriber.DisconnectAsync();
    }
}
