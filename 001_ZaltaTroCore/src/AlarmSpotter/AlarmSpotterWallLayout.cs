using System;

namespace ZaltaTro.Core.AlarmSpotter;

/// <summary>
/// User-gated rule: when on AND a popup fires, the app optionally also applies a WallLayout preset as a secondary side effect.
/// </summary>
public record AlarmSpotterWallLayoutRule(bool Enabled, int PresetSplitMode, int DebounceSeconds);

/// <summary>The outcome of the wall layout gate: whether to fire, for which device, and which split mode preset to apply.</summary>
public record AlarmSpotterWallLayoutDecision(bool Fire, int DeviceId, int PresetSplitMode);

/// <summary>
/// Pure filter: given a popup that the engagement policy already decided should fire, and this user's rule, decides whether the secondary WallLayout preset side effect applies right now.
/// </summary>
public sealed class AlarmSpotterWallLayoutGate
{
    private DateTimeOffset? _lastFiredAt;

    /// <summary>Call once a popup has been decided and is about to fire. Returns Fire=false while disabled, or while still inside DebounceSeconds of the last fire.</summary>
    public AlarmSpotterWallLayoutDecision Decide(int deviceId, AlarmSpotterWallLayoutRule rule, DateTimeOffset now)
    {
        // A disabled rule returns before the timestamp is touched, so toggling it back on does not
        // inherit a debounce window from before.
        if (!rule.Enabled)
        {
            return new AlarmSpotterWallLayoutDecision(Fire: false, deviceId, rule.PresetSplitMode);
        }

        // A negative DebounceSeconds is treated as zero, which lets every popup fire.
        var debounce = TimeSpan.FromSeconds(Math.Max(0, rule.DebounceSeconds));
        // The window is measured from the last fire for any device, not per device, so a second
        // device's alarm inside the window is suppressed. The instance holds this state, so the
        // same gate must be reused between calls.
        if (_lastFiredAt is { } last && now - last < debounce)
        {
            return new AlarmSpotterWallLayoutDecision(Fire: false, deviceId, rule.PresetSplitMode);
        }

        // Only a fire restarts the window; suppressed calls do not extend it.
        _lastFiredAt = now;
        return new AlarmSpotterWallLayoutDecision(Fire: true, deviceId, rule.PresetSplitMode);
    }
}
