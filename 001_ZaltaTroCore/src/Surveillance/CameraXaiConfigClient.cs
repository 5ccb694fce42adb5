/*
 * Maps three groups of device settings to and from XML over HTTP GET requests: text overlay,
 * motion detection and privacy masks. Each Get method fetches through GetXmlAsync, requires a
 * named child of the root element, and reads attributes with AttrIsOn and AttrInt, so missing or
 * malformed values become false or 0 instead of errors. Each Set method builds a root element
 * stamped with the fixed channel, and SetAsync sends it percent-encoded in the query string, then
 * checks the reply's code element. The only state shared across calls is the injected HttpClient
 * and the constant channel.
 */
using System.Xml.Linq;

namespace ZaltaTro.Core.Surveillance;

/// <summary>On-screen display (date + channel title + text style) for the encoder OSD.</summary>
public record CameraXaiOsd(
    string Title,
    bool TitleEnabled,
    bool DateEnabled,
    int FontSize,
    int Transparency);

/// <summary>Software motion-detection settings.</summary>
public record CameraXaiMotion(
    bool Enabled,
    int Sensitivity,
    int Threshold,
    int PersistentMs);

/// <summary>A rectangular privacy-mask area.</summary>
public record CameraXaiMaskArea(int X, int Y, int Width, int Height);

/// <summary>Privacy masking settings for a channel.</summary>
public record CameraXaiMask(bool Enabled, IReadOnlyList<CameraXaiMaskArea> Areas);

/// <summary>
/// Reads and writes <b>XAI device CGI configuration</b> over plain HTTP.
///
/// Endpoints:
///  - <c>/cgi/media.cgi?get=osd</c> → GET OSD (date/title/format)
///  - <c>/cgi/media.cgi?set=osd&amp;data=…</c> → SET OSD (XML envelope, URL-encoded)
///  - <c>/cgi/event.cgi?get=motion</c> → GET software-motion config
///  - <c>/cgi/event.cgi?set=motion&amp;data=…</c> → SET software-motion config
///  - <c>/cgi/media.cgi?get=mask</c> → GET privacy mask
///  - <c>/cgi/media.cgi?set=mask&amp;data=…</c> → SET privacy mask
///
/// All bodies are XML, auth is Digest (handled by the shared <see cref="XaiCgiDigest"/> helper).
/// </summary>
public class CameraXaiConfigClient : ICameraXaiConfigClient
{
    /// <summary>
    /// Every request, reads and writes alike, goes through this one client; the class never
    /// disposes it.
    /// </summary>
    private HttpClient _httpClient;
    /// <summary>
    /// Written as the ch attribute into every set payload; get requests send no channel, so reads
    /// return whatever the device reports.
    /// </summary>
    private const string Channel = "0";

    public CameraXaiConfigClient(HttpClient httpClient)
    {
        this._httpClient = httpClient;
    }

    public async Task<CameraXaiOsd> GetOsdAsync(string deviceIp, string username, string password, CancellationToken cancellationToken = default)
    {
        var doc = await this.GetXmlAsync(deviceIp, "/cgi/media.cgi?get=osd", username, password, cancellationToken);
        // GetXmlAsync returns the document root, so osd must be a direct child of it, e.g.
        // <root><osd …/></root>.
        var osdEl = doc.Element("osd") ?? throw new InvalidOperationException("get=osd response has no <osd> element.");
        var titleEl = osdEl.Element("title");
        var dateEl = osdEl.Element("date");
        // Title text is the element's value, and a missing title gives "" and disabled; font size
        // and transparency are read from the osd element itself, not from title.
        return new CameraXaiOsd(
            titleEl?.Value ?? "",
            AttrIsOn(titleEl),
            AttrIsOn(dateEl),
            AttrInt(osdEl, "font_size"),
            AttrInt(osdEl, "transparency"));
    }

    public Task SetOsdAsync(string deviceIp, string username, string password, CameraXaiOsd osd, CancellationToken cancellationToken = default)
    {
        var payload = new XElement("root",
            new XElement("osd",
                new XAttribute("ch", Channel),
                new XAttribute("font_size", osd.FontSize),
                new XAttribute("transparency", osd.Transparency),
                new XElement("date", new XAttribute("on", osd.DateEnabled ? "1" : "0")),
                new XElement("title", new XAttribute("on", osd.TitleEnabled ? "1" : "0"), osd.Title)));
        return this.SetAsync(deviceIp, "/cgi/media.cgi", "osd", payload, username, password, cancellationToken);
    }

    public async Task<CameraXaiMotion> GetMotionAsync(string deviceIp, string username, string password, CancellationToken cancellationToken = default)
    {
        var doc = await this.GetXmlAsync(deviceIp, "/cgi/event.cgi?get=motion", username, password, cancellationToken);
        var el = doc.Element("motion") ?? throw new InvalidOperationException("get=motion response has no <motion> element.");
        // The persistent attribute is copied into PersistentMs as is, with no unit conversion.
        return new CameraXaiMotion(
            AttrIsOn(el),
            AttrInt(el, "sensitivity"),
            AttrInt(el, "threshold"),
            AttrInt(el, "persistent"));
    }

    public Task SetMotionAsync(string deviceIp, string username, string password, CameraXaiMotion motion, CancellationToken cancellationToken = default)
    {
        var payload = new XElement("root",
            new XElement("motion",
                new XAttribute("ch", Channel),
                new XAttribute("on", motion.Enabled ? "1" : "0"),
                new XAttribute("sensitivity", motion.Sensitivity),
                new XAttribute("threshold", motion.Threshold),
                new XAttribute("persistent", motion.PersistentMs)));
        // Motion settings go to event.cgi, while OSD and mask use media.cgi.
        return this.SetAsync(deviceIp, "/cgi/event.cgi", "motion", payload, username, password, cancellationToken);
    }

    public async Task<CameraXaiMask> GetMaskAsync(string deviceIp, string username, string password, CancellationToken cancellationToken = default)
    {
        var doc = await this.GetXmlAsync(deviceIp, "/cgi/media.cgi?get=mask", username, password, cancellationToken);
        var el = doc.Element("mask") ?? throw new InvalidOperationException("get=mask response has no <mask> element.");
        // Each area child becomes one entry in document order; no area children give an empty
        // list, not null.
        var areas = el.Elements("area").Select(a => new CameraXaiMaskArea(
            AttrInt(a, "x"),
            AttrInt(a, "y"),
            AttrInt(a, "width"),
            AttrInt(a, "height"))).ToList();
        return new CameraXaiMask(AttrIsOn(el), areas);
    }

    public Task SetMaskAsync(string deviceIp, string username, string password, CameraXaiMask mask, CancellationToken cancellationToken = default)
    {
        // One area element is emitted per entry, so an empty Areas list sends a mask with no area
        // children.
        var payload = new XElement("root",
            new XElement("mask",
                new XAttribute("ch", Channel),
                new XAttribute("on", mask.Enabled ? "1" : "0"),
                mask.Areas.Select(a => new XElement("area",
                    new XAttribute("x", a.X),
                    new XAttribute("y", a.Y),
                    new XAttribute("width", a.Width),
                    new XAttribute("height", a.Height)))));
        return this.SetAsync(deviceIp, "/cgi/media.cgi", "mask", payload, username, password, cancellationToken);
    }

    private async Task<XElement> GetXmlAsync(string deviceIp, string pathAndQuery, string username, string password, CancellationToken cancellationToken)
    {
        var response = await XaiCgiDigest.GetAsync(this._httpClient, deviceIp, pathAndQuery, username, password, cancellationToken);
        // Throws on any non-success status, so only 2xx replies reach parsing; device-level
        // rejections inside a successful reply are caught in SetAsync.
        response.EnsureSuccessStatusCode();
        string xml = await response.Content.ReadAsStringAsync(cancellationToken);
        // XDocument.Parse throws on malformed text, so callers never receive partially parsed
        // settings.
        return XDocument.Parse(xml).Root ?? throw new InvalidOperationException($"Empty XML response from {pathAndQuery}.");
    }

    /// <summary>Writes carry the XML payload percent-encoded in the <c>data</c> query parameter.
    /// The device replies with a &lt;code&gt; element; any code other than 0 is treated as a rejection.</summary>
    private async Task SetAsync(string deviceIp, string cgiPath, string setName, XElement payload, string username, string password, CancellationToken cancellationToken)
    {
        // DisableFormatting keeps the XML on one line so the encoded query stays short; the prolog
        // is prepended by hand because XElement.ToString does not emit one.
        string xmlWithProlog = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + payload.ToString(SaveOptions.DisableFormatting);
        // EscapeDataString encodes <, >, quotes, spaces and & so the XML cannot break the query
        // string; for example "<root>" becomes "%3Croot%3E".
        string pathAndQuery = $"{cgiPath}?set={setName}&data={Uri.EscapeDataString(xmlWithProlog)}";
        var result = await this.GetXmlAsync(deviceIp, pathAndQuery, username, password, cancellationToken);
        string? code = result.Element("code")?.Value;
        // The check is an exact string match: a missing code element gives null and is rejected
        // too, and the message then shows "?".
        if (code != "0")
        {
            string? error = result.Element("error")?.Value;
            throw new InvalidOperationException($"set={setName} rejected by device (code {code ?? "?"}): {error ?? "unknown device error"}");
        }
    }

    /// <summary>
    /// Only the exact value "1" counts as on; "true", "on", a missing attribute or a null element
    /// all give false.
    /// </summary>
    private static bool AttrIsOn(XElement? el) => el?.Attribute("on")?.Value == "1";

    /// <summary>
    /// A missing attribute passes null to TryParse, which fails, so the result is 0; non-numeric or
    /// out-of-range text also gives 0, e.g. font_size="abc" → 0, so callers cannot tell an absent
    /// value from a real 0.
    /// </summary>
    private static int AttrInt(XElement el, string name) => int.TryParse(el.Attribute(name)?.Value, out var v) ? v : 0;
}
