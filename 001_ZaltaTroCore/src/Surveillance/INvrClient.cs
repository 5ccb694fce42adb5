using ZaltaTro.Core.Fleet;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Backend NVR client; channel numbers are per NVR, and ids are backend NVR ids.
/// </summary>
public interface INvrClient
{
    Task<IReadOnlyList<NvrDevice>> GetNvrListAsync();
    Task<IReadOnlyList<FleetDevice>> GetChildCamerasAsync(int nvrId);
    /// <summary>
    /// action takes a PtzAction token; speed defaults to 5.
    /// </summary>
    Task PtzMoveAsync(int nvrId, int channel, string action, int speed = 5);
    Task PtzGotoPresetAsync(int nvrId, int channel, int presetId);
    Task StartPatrolAsync(int nvrId, int channel, int patrolId);
    Task StopPatrolAsync(int nvrId, int channel, int patrolId);
    /// <summary>
    /// Presets and patrols share the same list-item shape.
    /// </summary>
    Task<IReadOnlyList<NvrPtzListItem>> GetPtzPresetsAsync(int nvrId, int channel);
    Task SavePtzPresetAsync(int nvrId, int channel, int presetId, string name);
    Task<IReadOnlyList<NvrPtzListItem>> GetPtzPatrolsAsync(int nvrId, int channel);
    Task<NvrDeviceInfo> GetDeviceInfoAsync(int nvrId);
    Task<NvrTime> GetTimeAsync(int nvrId);
    Task<NvrNtp> GetNtpAsync(int nvrId);
    Task SetNtpAsync(int nvrId, NvrNtp ntp);
    Task<NvrStorage> GetStorageAsync(int nvrId);
    Task<NvrCapabilities> GetSystemCapabilitiesAsync(int nvrId);
    Task<NvrImageSettings> GetImageSettingsAsync(int nvrId, int channel);
    Task SetImageSettingsAsync(int nvrId, int channel, NvrImageSettings settings);
    Task<NvrOsd> GetOsdAsync(int nvrId, int channel);
    Task SetOsdAsync(int nvrId, int channel, NvrOsd osd);
    Task<IReadOnlyList<NvrVideoStream>> GetVideoEncodingAsync(int nvrId, int channel);
    /// <summary>
    /// streamId picks which of the channel's encodes is changed.
    /// </summary>
    Task SetVideoEncodeFormatAsync(int nvrId, int channel, int streamId, int encodeFormat);
    Task<NvrRecordSchedule> GetRecordScheduleAsync(int nvrId, int channel);
    Task SetRecordScheduleAsync(int nvrId, int channel, NvrRecordSchedule schedule);
    Task<NvrMotionDetection> GetMotionDetectionAsync(int nvrId, int channel);
    Task SetMotionDetectionAsync(int nvrId, int channel, NvrMotionDetection motion);
    Task<IReadOnlyList<NvrSmartCapability>> GetSmartCapabilitiesAsync(int nvrId, int channel);
    Task<NvrSmartRuleStatus> GetSmartRuleAsync(int nvrId, int channel, string ruleName);
    /// <summary>
    /// Toggles one smart-detection plan (and, when supplied, rewrites its
    /// observed zones). Named areas preserve their existing XmData — a
    /// rule that came back as AreaListString carries XML the shell cannot
    /// usefully rebuild, so <paramref name="areaEdits"/> must name ONLY
    /// the areas the operator changed.
    /// </summary>
    Task SetSmartRuleAsync(
        int nvrId,
        int channel,
        string ruleName,
        bool enabled,
        IReadOnlyList<NvrSmartRuleArea>? areaEdits = null);

    Task<IReadOnlyList<NvrAlarmCapability>> GetAlarmCapabilitiesAsync(int nvrId, int channel);
    Task<IReadOnlyList<NvrAlarmInfoRow>> GetAlarmExceptionsAsync(int nvrId);
    Task<IReadOnlyList<NvrAlarmInfoRow>> GetAlarmLinkageAsync(int nvrId);
    Task<IReadOnlyList<NvrAlarmInfoRow>> GetAlarmCustomAsync(int nvrId, int channel);
    Task<IReadOnlyList<NvrAlarmInfoRow>> GetUsersAsync(int nvrId);
    Task<NvrChannelDeviceInfo> GetChannelDeviceInfoAsync(int nvrId, int channel);
    /// <summary>
    /// eventTypeBitmask takes one NvrRecordingEventTypes value; null applies no event filter.
    /// </summary>
    Task<NvrRecordingSearchResult> SearchRecordingsAsync(int nvrId, int channel, DateTime begin, DateTime end, int? eventTypeBitmask = null, int? relationOfTypes = null);

    /// <summary>
    /// Returns the backend's download URL for a recorded segment. The
    /// URL hits <c>GET /api/v1/surveillance/nvrs/{nvrId}/recordings/url</c>
    /// which returns a 600-second signed <c>rtsp://…</c> URL minted from
    /// the NVR's <c>sub_stream</c> credentials. Pass the URL to ffmpeg's
    /// <c>-i</c> flag for transcoding or to a media player like VLC for
    /// direct playback. Caller is responsible for refreshing the URL
    /// past the 10-minute expiry window.
    /// </summary>
    Task<string> GetRecordUrlAsync(int nvrId, int channel, string fileName, DateTime? begin, DateTime? end);

    /// <summary>
    /// Backend-orchestrated multi-segment merge-export (<c>POST
    /// .../recordings/merge-export</c>) — the server appends the given
    /// gap-separated archive segments into ONE
    /// contiguous file via its streaming ffmpeg pipeline,
    /// timestamps
    /// rewritten by the trim filter so NO inter-segment wall time is
    /// fabricated. Lifecycle contract is
    /// <see cref="NvrMergeExportResult"/>'s; an archive segment whose
    /// NVR clip response does not cover the requested span is omitted
    /// server-side and the completion reports
    /// <see cref="NvrMergeExportResult.HasGaps"/>.
    /// </summary>
    Task<NvrMergeExportResult> MergeExportRecordingsAsync(
        int nvrId, int channel, IReadOnlyList<NvrMergeSegmentRange> segments);

    /// <summary>
    /// Reboot goes through the backend, unlike the LAN CGI reboot.
    /// </summary>
    Task RebootAsync(int nvrId);
    /// <summary>
    /// syncAgentInstanceId may be null; preclaim adoption is off by default.
    /// </summary>
    Task<NvrRegistrationResult> RegisterAsync(string name, string sn, string ip, bool autoAdoptViaPreclaim = false, string? syncAgentInstanceId = null);
    Task<NvrSyncChannelsResult> SyncChannelsAsync(int nvrId);

    /// <summary>
    /// Channel-source adapter-severity surface.
    /// Circuit-aware at the adapter — every call throws
    /// <see cref="NvrCircuitOpenException"/> when the NVR's circuit is Open,
    /// so bulk orchestration (ChannelMapService) fails fast on a dead NVR
    /// without per-channel request storms.
    /// </summary>
    Task<NvrChannelSourceInfo> GetChannelSourceAsync(int nvrId, int channelId);
    /// <summary>
    /// Put replaces and Patch amends; both return an operation status that GetChannelOperationAsync
    /// can poll.
    /// </summary>
    Task<NvrChannelOperationStatus> PutChannelSourceAsync(int nvrId, int channelId, NvrChannelSourceWriteRequest request);
    Task<NvrChannelOperationStatus> PatchChannelSourceAsync(int nvrId, int channelId, NvrChannelSourceWriteRequest request);
    Task<NvrChannelOperationStatus> RemoveChannelSourceAsync(int nvrId, int channelId);
    /// <summary>
    /// operationId is the id carried in a returned operation status.
    /// </summary>
    Task<NvrChannelOperationStatus> GetChannelOperationAsync(int nvrId, int operationId);
}
