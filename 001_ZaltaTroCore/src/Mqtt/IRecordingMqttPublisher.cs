namespace ZaltaTro.Core.Mqtt;

/// <summary>
/// Transport selected at broker-creation time: secure WebSocket, or plain TCP for the
/// direct-LAN broker path.
/// </summary>
public enum RecordingMqttTransport
{
    /// <summary>
    /// Secure WebSocket transport.
    /// </summary>
    WebSocketSecure,
    /// <summary>
    /// Plain TCP is used only for the direct-LAN broker path.
    /// </summary>
    PlainTcp,
}

/// <summary>
/// Fire-and-forget MQTT contract for the Recorder's segment/detection events. Implementations
/// should swallow their own exceptions and return normally so a slow or unreachable broker can
/// never stall the Recorder's write path.
/// </summary>
public interface IRecordingMqttPublisher
{
    /// <summary>
    /// A segment finished closing: the camera, the local path just closed, and its start/close times.
    /// </summary>
    Task PublishClipMetadataAsync(
        string cameraMac,
        string segmentPath,
        DateTime startedAtUtc,
        DateTime closedAtUtc,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// One detected object within a recorded segment. <paramref name="timestampOffsetSeconds"/>
    /// is seconds-from-segment-start, not an absolute wall-clock time.
    /// </summary>
    Task PublishDetectionEventAsync(
        string cameraMac,
        string segmentPath,
        double timestampOffsetSeconds,
        string className,
        float confidence,
        float boxX,
        float boxY,
        float boxWidth,
        float boxHeight,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The segment's NAS backup completed, with its NAS-relative path.
    /// </summary>
    Task PublishNasBackupCompletedAsync(
        string cameraMac,
        string segmentPath,
        string nasRelativePath,
        CancellationToken cancellationToken = default);
}
