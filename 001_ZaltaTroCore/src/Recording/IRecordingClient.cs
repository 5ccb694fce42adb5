namespace ZaltaTro.Core.Recording;

/// <summary>
/// Both queries page with limit and offset; null filters are not applied.
/// </summary>
public interface IRecordingClient
{
    /// <param name="deviceId">Backend integer device-id filter. <c>null</c> = no
    /// device filter. Pass the local NVR's surveillance id so the portal can
    /// render historical NVR rows without parsing cameraMac (which uses the
    /// host's <c>&lt;ip&gt;_&lt;port&gt;</c> namespace because the substrate ffprobe
    /// pipeline cannot resolve NVRs).</param>
    /// <param name="since">UTC lower bound. <c>null</c> = no lower bound.</param>
    Task<IReadOnlyList<RecordingClip>> GetClipsAsync(string? cameraMac, int? deviceId, DateTime? since, int limit, int offset);
    /// <summary>
    /// A null className returns detections of every class.
    /// </summary>
    Task<IReadOnlyList<RecordingDetection>> GetDetectionsAsync(string? cameraMac, int? deviceId, DateTime? since, string? className, int limit, int offset);
}
