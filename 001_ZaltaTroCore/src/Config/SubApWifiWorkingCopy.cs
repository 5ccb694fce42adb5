using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaTro.Core.Config;

/// <summary>Thrown when a subAP rejects a <c>/subap/device/ac</c> config push, carrying the
/// HTTP status code the device reported.</summary>
public class SubApConfigException : Exception
{
    /// <summary>
    /// The status code stays separate from the message so callers can branch on it.
    /// </summary>
    public SubApConfigException(int statusCode, string message) : base(message) => StatusCode = statusCode;
    public int StatusCode { get; }
}

/// <summary>Pure mutation helpers for the per-subAP (<c>/subap/device/ac</c>) working copy of
/// the WiFi-profile card: merge one VAP into the loaded radio list, then validate all VAPs
/// across the whole config. This class owns no dialog, no HTTP, no UI thread.</summary>
public static class SubApWifiWorkingCopy
{
    /// <summary>Merge one edited VAP into a radio's existing VAP list. <paramref name="vapId"/>
    /// keys the merge: any existing entry for that id is replaced by the edited VAP. An edited
    /// VAP with a blank/whitespace <c>SSID</c> removes that id outright instead of adding a blank
    /// entry. The result is ordered by the numeric suffix of each VAP id.</summary>
    public static IReadOnlyList<VapConfig> MergeVapIntoRadio(
        IReadOnlyList<VapConfig> existingVaps, string vapId, VapConfig edited)
    {
        // Removing every entry with this id first means duplicates of it collapse to one, or none
        // if the edit is blanked.
        var others = existingVaps.Where(v => v.Id != vapId);
        var merged = string.IsNullOrWhiteSpace(edited.Ssid) ? others : others.Append(edited);
        // Ids that don't parse after dropping "vap" sort as 0; OrderBy is stable, so ties keep
        // their input order (existing entries first, then the edited one). Example: vap10, vap2,
        // vap0 orders to vap0, vap2, vap10.
        return merged.OrderBy(v => int.TryParse(v.Id.Replace("vap", ""), out var n) ? n : 0).ToList();
    }

    /// <summary>Cross-check every VAP of every radio in a working config: any VAP with a blank
    /// <c>SSID</c> blocks the whole push, returning a human message naming the offending
    /// radio/vap ids, or <c>null</c> when everything is safe to push.</summary>
    public static string? ValidateAllVaps(IReadOnlyDictionary<string, RadioConfig> workingRadios)
    {
        // Radios and VAPs are walked in ordinal key order, so the first blank found, and thus the
        // message, is the same on every call.
        foreach (var (radioId, radio) in workingRadios.OrderBy(kv => kv.Key))
        {
            foreach (var vap in radio.Vap.OrderBy(v => v.Id))
            {
                if (string.IsNullOrWhiteSpace(vap.Ssid))
                {
                    return $"{radioId}/{vap.Id} has a blank SSID -- enter an SSID or remove this "
                        + "VAP before pushing WiFi config.";
                }
            }
        }
        return null;
    }
}
