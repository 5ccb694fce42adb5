using System;
using System.Linq;
using System.Text.Json;

namespace ZaltaTro.Core.Pon;

/// <summary>
/// One OLT, as the service-provider EMS reports it.
/// </summary>
public record FenvorixOltRecord(
    string SysMac,
    string SysHostName,
    string Ip,
    string State,
    string Model)
{
    public string SysMac { get; init; } = SysMac;
    public string SysHostName { get; init; } = SysHostName;
    public string Ip { get; init; } = Ip;
    public string State { get; init; } = State;
    public string Model { get; init; } = Model;
}

/// <summary>
/// One ONU the OLT reports, identified by its
/// <c>authFrame:authSlot:authPonType:authPon:authOnu</c> tuple on the OLT.
/// </summary>
public record FenvorixOnuRecord(
    int Id,
    string PhaseStatus,
    string AdminStatus,
    int AuthFrame,
    int AuthSlot,
    int AuthPonType,
    int AuthPon,
    int AuthOnu,
    string OnuModel,
    string Description,
    string OltMac)
{
    /// <summary>
    /// This match is case-sensitive, unlike IsEnabled.
    /// </summary>
    public bool IsWorking => PhaseStatus == "Working";

    /// <summary>
    /// MD5 of "mac-lower:frame:slot:pontype:pon:onu", first 6 bytes as colon-separated hex.
    /// </summary>
    public string SyntheticMac()
    {
        // The OLT MAC is lower-cased so that the same OLT yields the same ID whatever case the EMS
        // reports. For example, "AA:BB:CC:DD:EE:FF" with position 1/2/3/4/5 hashes the key
        // "aa:bb:cc:dd:ee:ff:1:2:3:4:5".
        string key = $"{OltMac.ToLowerInvariant()}:{AuthFrame}:{AuthSlot}:{AuthPonType}:{AuthPon}:{AuthOnu}";
        byte[] h = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(key));
        // MD5 gives 16 bytes, which is 32 hex characters. Taking the first 12 keeps 6 bytes, so
        // the result has the length of a MAC.
        string hex = Convert.ToHexString(h).ToLowerInvariant()[..12];
        // This splits the 12 characters into six 2-character pairs, as in "xx:xx:xx:xx:xx:xx".
        return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
    }
}

/// <summary>
/// One Wi-Fi SSID of an ONU, parsed from its <c>dataJson</c> blob.
/// </summary>
public record FenvorixOnuWifiSsid(
    int SsidId,
    string SsidName,
    string Enable,
    string Hide,
    string AuthMode,
    string EncryType,
    string PresharedKey)
{
    public bool IsEnabled => string.Equals(Enable, "ENABLE", StringComparison.OrdinalIgnoreCase);

    /// <summary>Parses the dataJson; throws if it is not a JSON object. Absent fields become null or 0.</summary>
    public static FenvorixOnuWifiSsid Parse(string dataJson)
    {
        using JsonDocument doc = JsonDocument.Parse(dataJson);
        var e = doc.RootElement;
        if (e.ValueKind != JsonValueKind.Object)
            throw new JsonException("ONU wifi SSID data was not a JSON object");
        return new FenvorixOnuWifiSsid(
            Int(e, "priWifiSsidIdS"), Str(e, "priWifiSsidNameS"), Str(e, "priWifiSsidEnableS"),
            Str(e, "priWifiSsidHideS"), Str(e, "priWifiSsidAuthMode"), Str(e, "priWifiSsidEncryTpeS"),
            Str(e, "priSsidPreshareKeyS"));
    }

    /// <summary>
    /// A field that is present but holds a number, bool or null also yields null.
    /// </summary>
    internal static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// GetInt32 throws on a fractional number or one outside the int range. A missing or non-number
    /// field gives 0.
    /// </summary>
    internal static int Int(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
}

/// <summary>
/// Raised when logging in to the EMS fails.
/// </summary>
public class FenvorixEmsLoginException : Exception
{
    public FenvorixEmsLoginException(string message) : base(message) { }
}
