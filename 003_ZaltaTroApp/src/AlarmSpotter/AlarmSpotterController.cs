/*
 * Turns live device events into an alarm popup. After Start, each received event is checked for a
 * popup device id and resolved against the fleet cache, with one refresh on a miss. A resolved
 * event then plays the alert sound, opens the live view and, if a wall-layout callback was
 * supplied and the gate fires, switches the Wall split. Handling is fire-and-forget, so several
 * events can be in flight at once. The wall-layout gate keeps its state across events.
 */
using ZaltaTro.Core.AlarmSpotter;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Realtime;

namespace ZaltaTro.App.AlarmSpotter;

public sealed class AlarmSpotterController : IDisposable
{
    private readonly IEventsWebSocketClient _eventsClient;
    private readonly IDeviceCache _deviceCache;
    private readonly Action<FleetDevice> _launchLiveView;
    private readonly Action<FleetDevice, int>? _switchWallLayout;
    private readonly Func<AlarmSpotterWallLayoutRule> _wallLayoutRule;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// One stored delegate is used for both subscribe and unsubscribe, so Dispose removes exactly
    /// what Start added. A new lambda at each site would not match and would leave the handler
    /// attached.
    /// </summary>
    private readonly Action<DeviceEvent> _handler;
    private readonly IAlertSoundPlayer? _soundPlayer;
    private readonly Func<bool> _isAlertSoundMuted;
    private readonly Func<string?> _customAlertSoundPath;
    private readonly AlarmSpotterWallLayoutGate _wallLayoutGate = new();
    private bool _started;

    /// <param name="switchWallLayout">
    /// Optional: applies the preset split to the Wall. Omit to disable that
    /// half of the feature entirely.
    /// </param>
    public AlarmSpotterController(
        IEventsWebSocketClient eventsClient,
        IDeviceCache deviceCache,
        Action<FleetDevice> launchLiveView,
        IAlertSoundPlayer? soundPlayer = null,
        Func<bool>? isAlertSoundMuted = null,
        Func<string?>? customAlertSoundPath = null,
        Action<FleetDevice, int>? switchWallLayout = null,
        Func<AlarmSpotterWallLayoutRule>? wallLayoutRule = null,
        Func<DateTimeOffset>? clock = null)
    {
        _eventsClient = eventsClient;
        _deviceCache = deviceCache;
        _launchLiveView = launchLiveView;
        _soundPlayer = soundPlayer;
        _isAlertSoundMuted = isAlertSoundMuted ?? (() => false);
        _customAlertSoundPath = customAlertSoundPath ?? (() => null);
        _switchWallLayout = switchWallLayout;
        _wallLayoutRule = wallLayoutRule ?? (() => new AlarmSpotterWallLayoutRule(false, 4, 10));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // The task is discarded, so the event source never waits on handling and never sees its
        // exceptions.
        _handler = evt => _ = HandleEventAsync(evt);
    }

    public void Start()
    {
        // Guards against subscribing twice, which would handle every event twice.
        if (_started) return;
        _eventsClient.EventReceived += _handler;
        _started = true;
    }

    public void Dispose()
    {
        _eventsClient.EventReceived -= _handler;
        // Resetting the flag lets a later Start subscribe again.
        _started = false;
    }

    private async Task HandleEventAsync(DeviceEvent evt)
    {
        // Events with no popup device id are dropped before any cache access.
        var deviceId = AlarmSpotterDecision.PopupDeviceId(evt);
        if (deviceId is null) return;

        // Resolve the device from the cached fleet. On a cache miss,
        // refresh once and look again.
        var devices = await _deviceCache.GetDevicesAsync();
        var device = devices.FirstOrDefault(d => d.Id == deviceId);
        if (device is null)
        {
            // The refreshed list replaces the cached one. If the refresh throws, handling ends
            // with no sound and no popup.
            try { devices = await _deviceCache.RefreshAsync(); }
            catch { return; }   // still unknown / offline -> dead-silent
            device = devices.FirstOrDefault(d => d.Id == deviceId);
        }
        if (device is null) return;   // unknown device -> dead-silent

        // Sound plays before the live view opens, and the Wall step runs only after both.
        PlaySoundIfEnabled();
        _launchLiveView(device);

        // Auto-scale the Wall only when the gate decides to fire.
        if (_switchWallLayout is null) return;
        var rule = _wallLayoutRule();
        // The rule is read fresh for every event. The gate gets the device id, that rule and the
        // current clock time, and returns whether to fire and which preset split mode to use.
        var decision = _wallLayoutGate.Decide(device.Id, rule, _clock());
        if (decision.Fire)
        {
            _switchWallLayout(device, decision.PresetSplitMode);
        }
    }

    private void PlaySoundIfEnabled()
    {
        if (_soundPlayer is null) return;
        if (!AlertSoundDecision.ShouldPlay(_isAlertSoundMuted())) return;
        try
        {
            _soundPlayer.PlayAlert(_customAlertSoundPath());
        }
        catch
        {
            // Sound is cosmetic; a failed play must never break the popup.
        }
    }
}
