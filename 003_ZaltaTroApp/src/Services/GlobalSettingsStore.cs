using ZaltaTro.Core.AlarmSpotter;
using ZaltaTro.Core.Preferences;
using ZaltaTro.Core.Recording;

namespace ZaltaTro.App.Services;

/// <summary>
/// The app-wide alarm and recording settings as one value, read from and written to the user
/// preference file (the same entries the Alert inbox and NVR tabs edit).
/// </summary>
/// <param name="AlarmSpotterActivateOnAlarm">Whether an alarm sounds the alert chime (the alert sound is not muted).</param>
/// <param name="AlarmSpotterChime">The custom alert sound file; null for the system sound.</param>
/// <param name="AlarmSpotterWallLayoutRule">Whether and how an alarm switches the camera wall's split.</param>
/// <param name="EventRetentionEnabled">Whether recordings are trimmed to the time around detected events.</param>
/// <param name="EventRetention">The event-retention windows; null while event retention is off.</param>
public sealed record GlobalSettings(
    bool AlarmSpotterActivateOnAlarm,
    string? AlarmSpotterChime,
    AlarmSpotterWallLayoutRule AlarmSpotterWallLayoutRule,
    bool EventRetentionEnabled,
    EventRetentionSettings? EventRetention);

/// <summary>Loads and saves <see cref="GlobalSettings"/> in the user preference file.</summary>
public sealed class GlobalSettingsStore
{
    /// <summary>Length of the recorder's segments (CameraRecordingCoordinator records 300 s files).</summary>
    private const int RecordingSegmentSeconds = 300;

    private readonly UserPreferenceStore _preferences;

    public GlobalSettingsStore()
        : this(new UserPreferenceStore())
    {
    }

    public GlobalSettingsStore(UserPreferenceStore preferences)
    {
        _preferences = preferences;
    }

    public GlobalSettings Load()
    {
        bool retentionEnabled = _preferences.LoadEventTriggeredRetentionEnabled();
        return new GlobalSettings(
            AlarmSpotterActivateOnAlarm: !_preferences.LoadAlertSoundMuted(),
            AlarmSpotterChime: _preferences.LoadCustomAlertSoundPath(),
            AlarmSpotterWallLayoutRule: new AlarmSpotterWallLayoutRule(
                _preferences.LoadAlarmSpotterWallLayoutEnabled(),
                _preferences.LoadAlarmSpotterWallLayoutPresetSplitMode(),
                _preferences.LoadAlarmSpotterWallLayoutDebounceSeconds()),
            EventRetentionEnabled: retentionEnabled,
            // A segment is only pruned once a whole segment length has passed since it closed, so
            // the file being written is never touched.
            EventRetention: retentionEnabled
                ? new EventRetentionSettings(
                    _preferences.LoadEventRetentionPreBufferSeconds(),
                    _preferences.LoadEventRetentionPostBufferSeconds(),
                    MinSegmentAgeSeconds: RecordingSegmentSeconds,
                    SegmentSeconds: RecordingSegmentSeconds)
                : null);
    }

    public void Save(GlobalSettings settings)
    {
        _preferences.SaveAlertSoundMuted(!settings.AlarmSpotterActivateOnAlarm);
        _preferences.SaveCustomAlertSoundPath(settings.AlarmSpotterChime);
        _preferences.SaveAlarmSpotterWallLayoutEnabled(settings.AlarmSpotterWallLayoutRule.Enabled);
        _preferences.SaveAlarmSpotterWallLayoutPresetSplitMode(settings.AlarmSpotterWallLayoutRule.PresetSplitMode);
        _preferences.SaveAlarmSpotterWallLayoutDebounceSeconds(settings.AlarmSpotterWallLayoutRule.DebounceSeconds);
        _preferences.SaveEventTriggeredRetentionEnabled(settings.EventRetentionEnabled);
        if (settings.EventRetention is { } retention)
        {
            _preferences.SaveEventRetentionPreBufferSeconds(retention.PreBufferSeconds);
            _preferences.SaveEventRetentionPostBufferSeconds(retention.PostBufferSeconds);
        }
    }
}
