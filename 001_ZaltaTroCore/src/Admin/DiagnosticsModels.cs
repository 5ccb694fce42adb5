/*
 * Defines result records for DNS, STUN and proxy checks, plus helpers that turn device coordinates
 * into map links and HTML. An embed URL built from coordinates can be passed to BuildIframeHtml,
 * which falls back to a centred text page when the URL is blank.
 */
using ZaltaTro.Core.Fleet;
using static ZaltaTro.Core.Fleet.WebParity;

namespace ZaltaTro.Core.Admin;

public record DnsTestResult(
    bool Ok,
    string? Hostname,
    IReadOnlyList<string>? Ips,
    string? PrimaryIp,
    string? Error,
    bool Unroutable = false,
    string? UnroutableReason = null,
    IReadOnlyList<string>? UnroutableIps = null);

public record StunTestResult(
    bool Ok,
    string? NatType,
    string? ExternalIp,
    int ExternalPort,
    string? StunServer,
    string? Error,
    string? TraversalDifficulty,
    string? Recommendation);

public record ProxyTestResult(
    bool Ok,
    string? Proxy,
    string? Target,
    int? StatusCode,
    string? Error);

public record ProxyTestRequest(
    string? Host,
    int Port = 8080,
    string Username = "",
    string Password = "",
    string Scheme = "http");

public static class DeviceMap
{
    public const string EmbedUnavailableFallbackMessage = "No map location to show for this device.";

    public static string BuildIframeHtml(string? embedUrl, string? unavailableMessage = null)
    {
        // A blank or whitespace URL gives the message page, and a blank caller message falls back
        // to EmbedUnavailableFallbackMessage.
        if (string.IsNullOrWhiteSpace(embedUrl))
        {
            var message = string.IsNullOrWhiteSpace(unavailableMessage)
                ? EmbedUnavailableFallbackMessage
                : unavailableMessage;
            // The double-dollar raw string keeps the CSS braces literal, so only the {{...}} hole
            // interpolates the HTML-encoded message.
            return $$"""
<!DOCTYPE html>
<html><head><meta charset="utf-8"><style>html,body{margin:0;padding:0;width:100%;height:100%;display:flex;align-items:center;justify-content:center;font-family:Segoe UI,sans-serif;font-size:13px;color:#666;background:#f3f3f3;text-align:center;}</style></head>
<body><p>{{System.Net.WebUtility.HtmlEncode(message)}}</p></body>
</html>
""";
        }

        // HTML-encoding keeps quotes or ampersands in the URL from breaking the src attribute.
        return $$"""
<!DOCTYPE html>
<html><head><style>html,body,iframe{margin:0;padding:0;border:0;width:100%;height:100%;}</style></head>
<body><iframe src="{{System.Net.WebUtility.HtmlEncode(embedUrl)}}" loading="eager" allowfullscreen></iframe></body>
</html>
""";
    }

    /// <summary>
    /// Throws on a null sequence and drops assets missing either latitude or longitude.
    /// </summary>
    public static IReadOnlyList<AssetInventoryItem> FilterAssetsWithCoordinates(
        IEnumerable<AssetInventoryItem> assets)
    {
        ArgumentNullException.ThrowIfNull(assets);
        return assets.Where(asset =>
            asset.Latitude.HasValue && asset.Longitude.HasValue).ToList();
    }

    /// <summary>
    /// Invariant culture keeps a decimal point, so 51.5 and -0.12 give q=51.5,-0.12 even where the
    /// decimal separator is a comma.
    /// </summary>
    public static string BuildGoogleMapsUrl(double latitude, double longitude) =>
        string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "https://maps.google.com/?q={0},{1}",
            latitude,
            longitude);

    /// <summary>
    /// A null StreetView link becomes an empty string, so callers test for emptiness.
    /// </summary>
    public static string BuildStreetViewUrl(double latitude, double longitude) =>
        StreetView.BuildLink(latitude, longitude) ?? string.Empty;

    /// <summary>
    /// A null label becomes Device and is percent-escaped, so the label Main Gate appears as
    /// (Main%20Gate).
    /// </summary>
    public static string BuildMapEmbedUrl(double latitude, double longitude, string? label) =>
        string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "https://maps.google.com/maps?q={0},{1}%20({2})&z=17&output=embed",
            latitude,
            longitude,
            Uri.EscapeDataString(label ?? "Device"));

    public static string BuildStreetViewEmbedUrl(double latitude, double longitude) =>
        StreetView.BuildEmbedUrl(latitude, longitude) ?? string.Empty;
}
