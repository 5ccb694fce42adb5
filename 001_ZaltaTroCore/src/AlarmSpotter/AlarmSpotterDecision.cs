using System;
using System.Collections.Generic;
using System.Text.Json;
using ZaltaTro.Core.Realtime;

namespace ZaltaTro.Core.AlarmSpotter;

/// <summary>
/// Pure classification for the Alarm Spotter popup: given a realtime device event, decide whether it should pop the monitor, and which device it names.
/// No UI, no I/O — this only recognises the payload.
/// </summary>
public static class AlarmSpotterDecision
{
    /// <summary>trigger_type values that may pop the monitor.</summary>
    private static readonly HashSet<string> SupportedTriggerTypes = new(StringComparer.OrdinalIgnoreCase) { "motion", "device_offline" };

    /// <summary>If `evt` is a supported rule trigger naming a device, returns that device's Id; otherwise null (including for supported rule triggers that don't reference a device).</summary>
    public static int? PopupDeviceId(DeviceEvent evt)
    {
        if (evt.EventType != "RuleTrigger")
        {
            return null;
        }

        // A missing or non-object payload, such as an array or a string, is ignored rather than
        // read.
        if (evt.Payload is not { ValueKind: JsonValueKind.Object } payload)
        {
            return null;
        }

        var triggerType = payload.TryGetProperty("trigger_type", out var triggerTypeEl) && triggerTypeEl.ValueKind == JsonValueKind.String
            ? triggerTypeEl.GetString()
            : null;

        // The match ignores case, so "Motion" qualifies, but EventType above must be exactly
        // "RuleTrigger".
        if (triggerType is null || !SupportedTriggerTypes.Contains(triggerType))
        {
            return null;
        }

        // Only a JSON number is accepted; a device id sent as a string such as "12" yields no
        // popup.
        if (!payload.TryGetProperty("trigger_device_id", out var deviceIdEl) || deviceIdEl.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        // GetInt32 throws for a fractional value or one outside the int range.
        return deviceIdEl.GetInt32();
    }
}
