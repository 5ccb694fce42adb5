/*
 * Turns sync-queue items of type discovered_device into onboarding data. ParsePendingDevices reads
 * each item's JSON payload, skips entries without a usable mac and keeps one newest entry per MAC.
 * AutoClassify rewrites payloads with a device_type taken from the payload or inferred from model,
 * hostname and MAC. BuildAdoptionIntents turns parsed devices into new pending adoption_intent
 * items and skips MACs that already have one. The methods keep no state, share the private JSON
 * helpers and skip malformed payloads instead of throwing.
 */
using System.Text.Json;
using ZaltaTro.Core.Sync;

namespace ZaltaTro.Core.Fleet;

public record VpnSetupResult(
    int DeviceId,
    string DeviceName,
    string Model,
    VpnCredentials Vpn,
    IReadOnlyList<string> Instructions,
    string RouterVpnUrl);

public sealed record PendingDiscoveredDevice(
    Guid ClientItemId,
    string Mac,
    string? Ip,
    string? Model,
    string? Hostname,
    string? DeviceType,
    DateTime CreatedAt);

public static class DeviceOnboardingQueue
{
    public static IReadOnlyList<PendingDiscoveredDevice> ParsePendingDevices(IEnumerable<SyncQueueItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        var result = new List<PendingDiscoveredDevice>();
        // The type match ignores case, so "Discovered_Device" is read too; every other item type
        // is dropped here.
        foreach (var item in items.Where(i => string.Equals(i.ItemType, "discovered_device", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                using var doc = JsonDocument.Parse(item.PayloadJson);
                var root = doc.RootElement;
                var mac = TryGetString(root, "mac");
                if (string.IsNullOrWhiteSpace(mac))
                {
                    continue;
                }

                result.Add(new PendingDiscoveredDevice(
                    item.ClientItemId,
                    mac.Trim().ToUpperInvariant(),
                    TryGetString(root, "ip"),
                    TryGetString(root, "model"),
                    TryGetString(root, "hostname"),
                    NormalizeDeviceType(TryGetString(root, "device_type")),
                    item.CreatedAt));
            }
            catch (JsonException)
            {
                // Malformed queue entries are ignored so a single bad row does not block onboarding.
            }
        }

        // Keeps the entry with the latest CreatedAt for each MAC, then sorts newest first: rows
        // for one MAC at 10:00 and 10:05 leave only the 10:05 row. On a CreatedAt tie the earlier
        // row in input order wins, because LINQ ordering is stable.
        return result
            .GroupBy(d => d.Mac, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(d => d.CreatedAt).First())
            .OrderByDescending(d => d.CreatedAt)
            .ToList();
    }

    /// <summary>
    /// Returns copies of only those discovered_device items that end up with a device type; items
    /// whose type stays unknown, or whose JSON is malformed, are left out rather than returned
    /// unchanged.
    /// </summary>
    public static IReadOnlyList<SyncQueueItem> AutoClassify(IEnumerable<SyncQueueItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        var updated = new List<SyncQueueItem>();
        foreach (var item in items)
        {
            if (!string.Equals(item.ItemType, "discovered_device", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                using var doc = JsonDocument.Parse(item.PayloadJson);
                var root = doc.RootElement;
                var mac = TryGetString(root, "mac");
                if (string.IsNullOrWhiteSpace(mac))
                {
                    continue;
                }

                // An explicit device_type in the payload takes precedence, and inference runs only
                // when that field is missing or blank.
                var classified = NormalizeDeviceType(TryGetString(root, "device_type"))
                    ?? InferDeviceType(mac, TryGetString(root, "model"), TryGetString(root, "hostname"));
                if (classified is null)
                {
                    continue;
                }

                // The rewritten payload holds just these five keys, so other fields of the
                // original payload are not carried into the copy.
                var enriched = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
                {
                    ["mac"] = mac,
                    ["ip"] = TryGetString(root, "ip"),
                    ["model"] = TryGetString(root, "model"),
                    ["hostname"] = TryGetString(root, "hostname"),
                    ["device_type"] = classified
                };

                // The with expression yields a new item, so the caller's item keeps its old
                // payload.
                updated.Add(item with { PayloadJson = JsonSerializer.Serialize(enriched) });
            }
            catch (JsonException)
            {
            }
        }

        return updated;
    }

    /// <summary>
    /// Builds one new pending adoption_intent for each pending device whose MAC has no existing
    /// intent; duplicates within the pending list itself are not removed here.
    /// </summary>
    public static IReadOnlyList<SyncQueueItem> BuildAdoptionIntents(
        IEnumerable<PendingDiscoveredDevice> pendingDevices,
        IEnumerable<SyncQueueItem> existingAdoptionIntents,
        int siteId)
    {
        ArgumentNullException.ThrowIfNull(pendingDevices);
        ArgumentNullException.ThrowIfNull(existingAdoptionIntents);

        // Intents whose payload is unparseable or has no mac add nothing to this set, so they
        // block no device.
        var existingMacs = new HashSet<string>(
            existingAdoptionIntents
                .Where(i => string.Equals(i.ItemType, "adoption_intent", StringComparison.OrdinalIgnoreCase))
                .Select(i => ExtractMac(i.PayloadJson))
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Select(m => m!.ToUpperInvariant()),
            StringComparer.OrdinalIgnoreCase);

        var now = DateTime.UtcNow;
        // All intents from one call share the same CreatedAt. The display name falls back from
        // hostname to model, IP and then MAC, so a device with no hostname and model "X1" is named
        // "X1".
        return pendingDevices
            .Where(d => !existingMacs.Contains(d.Mac))
            .Select(d => new SyncQueueItem
            {
                ClientItemId = Guid.NewGuid(),
                ItemType = "adoption_intent",
                Status = "pending",
                CreatedAt = now,
                PayloadJson = JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["mac"] = d.Mac,
                    ["site_id"] = siteId,
                    ["ip"] = d.Ip,
                    ["model"] = d.Model,
                    ["hostname"] = d.Hostname,
                    ["name"] = d.Hostname ?? d.Model ?? d.Ip ?? d.Mac,
                    ["device_type"] = d.DeviceType
                })
            })
            .ToList();
    }

    /// <summary>
    /// Matches keywords as substrings of the lower-cased "model hostname" text, and the first hit
    /// in the order olt, onu, gateway, switch, camera, wifi_ap wins. Model "Core Router" gives
    /// "gateway"; hostname "olt-gw1" gives "olt" because olt is tested first.
    /// </summary>
    public static string? InferDeviceType(string? mac, string? model, string? hostname)
    {
        var signal = $"{model} {hostname}".ToLowerInvariant();
        if (signal.Contains("olt"))
        {
            return "olt";
        }
        if (signal.Contains("onu"))
        {
            return "onu";
        }
        if (signal.Contains("gateway") || signal.Contains("router") || signal.Contains("gw"))
        {
            return "gateway";
        }
        if (signal.Contains("switch") || signal.Contains("poe"))
        {
            return "switch";
        }
        if (signal.Contains("camera") || signal.Contains("cam"))
        {
            return "camera";
        }
        if (signal.Contains("ap") || signal.Contains("wifi") || signal.Contains("wireless"))
        {
            return "wifi_ap";
        }

        // The MAC is consulted only when no keyword matched: a MAC passing the OuiFilter check
        // maps to wifi_ap if it starts with 00:4F:4E and to switch otherwise; any other case
        // returns null.
        var macValue = mac?.Trim().ToUpperInvariant();
        if (macValue is not null && Discovery.OuiFilter.IsAldaTecDevice(macValue))
        {
            return macValue.StartsWith("00:4F:4E", StringComparison.OrdinalIgnoreCase)
                ? "wifi_ap"
                : "switch";
        }

        return null;
    }

    /// <summary>
    /// Malformed JSON yields null instead of an exception, so one bad intent doesn't abort
    /// BuildAdoptionIntents.
    /// </summary>
    private static string? ExtractMac(string payloadJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            return TryGetString(doc.RootElement, "mac");
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A property that is present but holds a number, null or object also yields null, so callers
    /// treat it as absent.
    /// </summary>
    private static string? TryGetString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var element) || element.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return element.GetString();
    }

    private static string? NormalizeDeviceType(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToLowerInvariant();
    }
}
