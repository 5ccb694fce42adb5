namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Backend camera client keyed by integer cameraId; config getters and setters pass raw XML
/// strings.
/// </summary>
public interface ICameraClient
{
    Task<IReadOnlyList<Camera>> GetCamerasAsync();
    /// <summary>
    /// Capture asks the camera for a fresh frame, while GetSnapshotAsync fetches a stored path.
    /// </summary>
    Task<byte[]> CaptureSnapshotAsync(int cameraId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AiDetectionEvent>> GetAiEventsAsync(int cameraId);
    Task<IReadOnlyList<CameraSearchHit>> SearchFramesAsync(string query, int topK = 20);
    /// <summary>
    /// snapshotPath comes from earlier results, such as search hits, and is not a camera id.
    /// </summary>
    Task<byte[]> GetSnapshotAsync(string snapshotPath, CancellationToken cancellationToken = default);
    Task<CameraUplinkHealth> GetUplinkHealthAsync(int deviceId);
    Task<SwitchPortPoe> GetSwitchPortPoeAsync(int switchId, int port);
    Task<RtspRelayInfo> GetRtspRelayInfoAsync();
    Task UploadPhotoAsync(int cameraId, byte[] jpegBytes, string fileName);

    /// <summary>
    /// Each Get and Set pair round-trips the same XML, so read, edit, then write back the whole
    /// document.
    /// </summary>
    Task<string> GetAiPerimeterConfigAsync(int cameraId);
    Task SetAiPerimeterConfigAsync(int cameraId, string xmlData);
    Task<string> GetAiLineCrossingConfigAsync(int cameraId);
    Task SetAiLineCrossingConfigAsync(int cameraId, string xmlData);
    Task<string> GetOsdConfigAsync(int cameraId);
    Task SetOsdConfigAsync(int cameraId, string xmlData);
    Task<string> GetImageConfigAsync(int cameraId);
    Task SetImageConfigAsync(int cameraId, string xmlData);

    Task<string> GetMotionConfigAsync(int cameraId);
    /// <summary>Reads a camera's persisted display rotation from the backend
    /// <c>XmDataStore</c> mirror — OSD/image/rotation live in XM's own
    /// protocol and have no NVR-repeatable GET, so the backend synced them in
    /// the clone. <paramref name="ch"/> is
    /// the device's NVR channel for child cameras (multi-channel NVRs key
    /// <c>rotationType{ch}</c>); standalone cameras use ch 0.</summary>
    Task<VideoRotationState> GetVideoRotationAsync(int cameraId, int ch = 0);
    /// <summary>Persists <paramref name="rotate"/> (0/2 landscape, 1/3
    /// portrait) into the backend mirror → pushes to the device via
    /// XM-IPC → the device useridxml re-tags on its own reboot →
    /// heartbeat capabilities_json refreshes on its own 30s cycle.</summary>
    Task<VideoRotationState> SetVideoRotationAsync(int cameraId, int rotate, int ch = 0);
    /// <summary>
    /// Like the others, this writes the whole XML document in one call.
    /// </summary>
    Task SetMotionConfigAsync(int cameraId, string xmlData);
    Task<string> GetNetworkConfigAsync(int cameraId);
    Task SetNetworkConfigAsync(int cameraId, string xmlData);

    Task<string> GetMaskConfigAsync(int cameraId);
    Task SetMaskConfigAsync(int cameraId, string xmlData);
}
