namespace ZaltaTro.Core.Recording;

/// <summary>Status einer einzelnen Kamera im Aufnahme-Manager.</summary>
public record RecordingStatus(
    string CameraId,
    bool   IsRecording,
    string SegmentDirectory,
    string? RtspUrl = null);
