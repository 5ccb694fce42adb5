namespace ZaltaTro.Core.Recording;

/// <summary>A clip the cloud asks this relay to upload: its id, segment file and camera.</summary>
public record PendingRelayRequest(string ClipId, string SegmentPath, string CameraMac);
