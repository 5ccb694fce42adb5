/*
 * Talks SOAP 1.2 over HTTP POST to one camera's device service URL to read its identity, read its
 * clock and set its clock. Each async method builds an envelope with a public static builder,
 * posts it through the shared HttpClient and hands the reply body to a matching static parser, so
 * envelopes and parsing can be exercised without a network. The two credentialed calls put a
 * digest security header from BuildSecurityHeader in front of the body, and the clock read sends
 * no header. The two reads throw on a non-success status before parsing. The clock write reads the
 * body first, so a fault in a 2xx reply can be raised with its reason.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Basic read/write entry point to an ONVIF camera's <c>device_service</c> URL (Device Management):
/// <c>GetDeviceInformation</c> (manufacturer / model / firmware / serial /
/// hardware ID), <c>GetSystemDateAndTime</c> (the device clock, wall time + TZ) and
/// <c>SetSystemDateAndTime</c> (push a new device clock).
/// Authenticated requests are SOAP 1.2 with a WS-UsernameToken (username + base64-SHA1 digest) — the same
/// scheme <see cref="OnvifMediaClient"/> uses, duplicated here rather than shared so neither
/// client owes the other an internal API. Parsing goes through
/// <see cref="System.Xml.Linq.XDocument"/>, never regex on a body.
/// </summary>
public class OnvifDeviceClient : IOnvifDeviceClient
{
    /// <summary>
    /// Injected and never disposed here; every request made by this instance goes through it, so
    /// timeouts and handlers come from the caller's configuration.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Shared envelope prefix that declares the soap, tds, tt, wsse and wsu prefixes used by every
    /// header and body below; each builder appends its own header, if any, then the body and the
    /// closing Envelope tag.
    /// </summary>
    private const string SoapEnvelopeOpen =
        """<?xml version="1.0" encoding="UTF-8"?><soap:Envelope xmlns:soap="http://www.w3.org/2003/05/soap-envelope" xmlns:tds="http://www.onvif.org/ver10/device/wsdl" xmlns:tt="http://www.onvif.org/ver10/schema" xmlns:wsse="http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd" xmlns:wsu="http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd">""";

    public OnvifDeviceClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<OnvifDeviceInfo> GetDeviceInformationAsync(
        string deviceServiceUrl,
        string username,
        string password,
        CancellationToken cancellationToken = default)
    {
        var envelope = BuildGetDeviceInformationEnvelope(username, password);
        using var request = new HttpRequestMessage(HttpMethod.Post, deviceServiceUrl)
        {
            Content = new StringContent(envelope, Encoding.UTF8, "application/soap+xml"),
        };

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The status is checked before the body is read, so a non-2xx reply throws
        // HttpRequestException; a 2xx Fault body is parsed as it is and yields null fields
        // wherever the identity elements are absent.
        response.EnsureSuccessStatusCode();

        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        return ParseGetDeviceInformationResponse(text);
    }

    /// <summary>
    /// GetSystemDateAndTime: the device clock — wall time + timezone.</summary>
    public async Task<OnvifSystemDateTime> GetSystemDateAndTimeAsync(
        string deviceServiceUrl,
        CancellationToken cancellationToken = default)
    {
        var envelope = BuildGetSystemDateAndTimeEnvelope();
        using var request = new HttpRequestMessage(HttpMethod.Post, deviceServiceUrl)
        {
            Content = new StringContent(envelope, Encoding.UTF8, "application/soap+xml"),
        };

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();

        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        // Throws InvalidOperationException when SystemDateAndTime or its UTC parts are absent, so
        // callers never receive a default clock.
        return ParseGetSystemDateAndTimeResponse(text);
    }

    /// <summary>
    /// SetSystemDateAndTime: push a new device clock (wall time + TZ). Any <c>Fault</c> element
    /// in a successful response still means the device rejected it, and is raised as an
    /// <see cref="InvalidOperationException"/>.
    /// </summary>
    public async Task SetSystemDateAndTimeAsync(
        string deviceServiceUrl,
        string username,
        string password,
        OnvifSystemDateTime dateTime,
        CancellationToken cancellationToken = default)
    {
        var envelope = BuildSetSystemDateAndTimeEnvelope(username, password, dateTime);
        using var request = new HttpRequestMessage(HttpMethod.Post, deviceServiceUrl)
        {
            Content = new StringContent(envelope, Encoding.UTF8, "application/soap+xml"),
        };

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read before any status check so a fault reason can be reported; for a
        // non-2xx reply the text goes unused and EnsureSuccessStatusCode below throws
        // HttpRequestException.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);

        // A device may return a success status alongside a Fault body — check both
        // before trusting the status code alone.
        if (response.IsSuccessStatusCode && HasFault(text))
        {
            throw new InvalidOperationException(
                $"ONVIF device at {deviceServiceUrl} rejected SetSystemDateAndTime: " +
                (ExtractFaultReason(text) ?? "(no reason given)"));
        }

        // Reached after a 2xx reply without a Fault, including a body that is not XML because
        // HasFault then reports false, or after any non-2xx status, where it throws.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>True when <paramref name="responseXml"/> contains a SOAP <c>Fault</c> element
    /// (version-agnostic: SOAP 1.1/1.2 both name it <c>Fault</c>). Parsed, not regexed.</summary>
    public static bool HasFault(string responseXml)
    {
        try
        {
            // Matches on local name alone, so a Fault in any namespace and at any depth counts.
            return XDocument.Parse(responseXml)
                .Descendants()
                .Any(e => e.Name.LocalName == "Fault");
        }
        catch (XmlException)
        {
            // Unparseable text counts as no fault, which lets SetSystemDateAndTimeAsync treat a
            // non-XML 2xx body as success.
            return false;
        }
    }

    /// <summary>
    /// The first <c>Text</c> (any xml:lang) under the first <c>Reason</c> element — enough to
    /// tell a human *why* a device rejected a Set*.
    /// </summary>
    public static string? ExtractFaultReason(string responseXml)
    {
        try
        {
            var doc = XDocument.Parse(responseXml);
            // Only the first Reason in document order is consulted; if it has no Text, a Text
            // under a later Reason is not looked for and the result is null.
            var reason = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Reason");
            var text = reason?.Descendants().FirstOrDefault(e => e.Name.LocalName == "Text")?.Value;
            // Whitespace-only text becomes null so the caller substitutes its own placeholder.
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
        catch (XmlException)
        {
            return null;
        }
    }

    private static string BuildSecurityHeader(
        string username,
        string password,
        byte[]? nonceOverride,
        string? createdOverride)
    {
        // Sixteen random bytes per call unless overridden; a fixed nonce and a fixed created value
        // together make the header identical for identical credentials.
        var nonce = nonceOverride ?? RandomNumberGenerator.GetBytes(16);
        // UTC to whole seconds with literal T and Z, so the string is always 20 characters; the
        // invariant culture keeps the digit and separator layout fixed.
        var created = createdOverride ?? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

        // The digest input is the raw nonce bytes, then the UTF-8 Created string, then the UTF-8
        // password, in that order: with a 16-byte nonce, the 20-character Created and the password
        // abc the buffer is 16 + 20 + 3 = 39 bytes. Any other order yields a different hash.
        var digestInput = new byte[nonce.Length + Encoding.UTF8.GetByteCount(created) + Encoding.UTF8.GetByteCount(password)];
        var offset = 0;
        Buffer.BlockCopy(nonce, 0, digestInput, offset, nonce.Length);
        offset += nonce.Length;
        var createdBytes = Encoding.UTF8.GetBytes(created);
        Buffer.BlockCopy(createdBytes, 0, digestInput, offset, createdBytes.Length);
        offset += createdBytes.Length;
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        Buffer.BlockCopy(passwordBytes, 0, digestInput, offset, passwordBytes.Length);

        // SHA-1 yields 20 bytes, so the digest is always 28 base64 characters; the default 16-byte
        // nonce encodes to 24.
        var passwordDigest = Convert.ToBase64String(SHA1.HashData(digestInput));
        var nonceBase64 = Convert.ToBase64String(nonce);

        var soapHeader =
            "<soap:Header><wsse:Security soap:mustUnderstand=\"1\"><wsse:UsernameToken>" +
            $"<wsse:Username>{System.Security.SecurityElement.Escape(username)}</wsse:Username>" +
            $"<wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest\">{passwordDigest}</wsse:Password>" +
            $"<wsse:Nonce EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary\">{nonceBase64}</wsse:Nonce>" +
            $"<wsu:Created>{created}</wsu:Created>" +
            "</wsse:UsernameToken></wsse:Security></soap:Header>";

        return soapHeader;
    }

    /// <summary>
    /// The overrides pass straight to the header builder; leaving them null gives a fresh nonce and
    /// the current time on every call.
    /// </summary>
    public static string BuildGetDeviceInformationEnvelope(
        string username,
        string password,
        byte[]? nonceOverride = null,
        string? createdOverride = null)
    {
        var header = BuildSecurityHeader(username, password, nonceOverride, createdOverride);
        return SoapEnvelopeOpen + header +
               "<soap:Body><tds:GetDeviceInformation/></soap:Body></soap:Envelope>";
    }

    public static OnvifDeviceInfo ParseGetDeviceInformationResponse(string xml)
    {
        var doc = XDocument.Parse(xml);
        // Searches the whole document by local name, takes the first match and turns a missing,
        // empty or whitespace-only element into null.
        string? Find(string localName) =>
            doc.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim() is { Length: > 0 } v
                ? v
                : null;

        // Any of the five fields can be null; nothing here requires the reply to contain all of
        // them.
        return new OnvifDeviceInfo(
            Find("Manufacturer"),
            Find("Model"),
            Find("FirmwareVersion"),
            Find("SerialNumber"),
            Find("HardwareId"));
    }

    /// <summary>
    /// The GetSystemDateAndTime envelope carries no security header at all.
    /// </summary>
    public static string BuildGetSystemDateAndTimeEnvelope()
    {
        return SoapEnvelopeOpen +
               "<soap:Body><tds:GetSystemDateAndTime/></soap:Body></soap:Envelope>";
    }

    public static OnvifSystemDateTime ParseGetSystemDateAndTimeResponse(string xml)
    {
        var doc = XDocument.Parse(xml);
        // Malformed XML throws XmlException from Parse; a well-formed body without this element
        // throws InvalidOperationException.
        var systemDateAndTime = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "SystemDateAndTime")
            ?? throw new InvalidOperationException("ONVIF response missing SystemDateAndTime element.");

        // A missing DateTimeType defaults to Manual. DaylightSavings is true only for the text
        // true in any case, so 1 or a missing element reads as false. TZ is null when the element
        // is absent but an empty string when the element is empty.
        var dateTimeType = FindDescendant(systemDateAndTime, "DateTimeType") ?? "Manual";
        var daylightSavings = string.Equals(FindDescendant(systemDateAndTime, "DaylightSavings"), "true", StringComparison.OrdinalIgnoreCase);
        var timeZoneTz = FindDescendant(systemDateAndTime, "TZ");

        // UTCDateTime is <tt:Date><tt:Year/><tt:Month/><tt:Day/></tt:Date><tt:Time><tt:Hour/>…
        var utcDateTime = systemDateAndTime.Descendants().FirstOrDefault(e => e.Name.LocalName == "UTCDateTime");
        if (utcDateTime is null)
        {
            throw new InvalidOperationException("ONVIF response missing UTCDateTime element.");
        }

        // First throws InvalidOperationException when a part is missing, and int.Parse throws
        // FormatException on non-numeric text.
        static int GetIntUnder(XElement scope, string localName)
        {
            var element = scope.Descendants().First(e => e.Name.LocalName == localName);
            return int.Parse(element.Value.Trim());
        }

        var timeElement = utcDateTime.Descendants().First(e => e.Name.LocalName == "Time");
        var dateElement = utcDateTime.Descendants().First(e => e.Name.LocalName == "Date");
        // The DateTime constructor rejects out-of-range parts, for example Month 13 or Hour 24,
        // with ArgumentOutOfRangeException; the result is marked Utc.
        var utcInstant = new DateTime(
            GetIntUnder(dateElement, "Year"),
            GetIntUnder(dateElement, "Month"),
            GetIntUnder(dateElement, "Day"),
            GetIntUnder(timeElement, "Hour"),
            GetIntUnder(timeElement, "Minute"),
            GetIntUnder(timeElement, "Second"),
            DateTimeKind.Utc);

        return new OnvifSystemDateTime(dateTimeType, daylightSavings, timeZoneTz, utcInstant);
    }

    public static string BuildSetSystemDateAndTimeEnvelope(
        string username,
        string password,
        OnvifSystemDateTime dateTime,
        byte[]? nonceOverride = null,
        string? createdOverride = null)
    {
        var header = BuildSecurityHeader(username, password, nonceOverride, createdOverride);
        // DateTimeType is escaped; an empty value still produces an empty element.
        var dateTimeType = System.Security.SecurityElement.Escape(dateTime.DateTimeType);
        // The TimeZone element is left out entirely when TZ is null or empty, so only a non-empty
        // TZ is sent.
        var tzSection = dateTime.TimeZoneTz is { Length: > 0 } tz
            ? $"<tds:TimeZone><tt:TZ>{System.Security.SecurityElement.Escape(tz)}</tt:TZ></tds:TimeZone>"
            : "";

        // The date and time parts are written from UtcDateTime as they stand, with no conversion
        // and no zero padding. Month 3 is sent as 3, and a local-kind value is sent as if it were
        // UTC.
        var body =
            $"<soap:Body><tds:SetSystemDateAndTime><tds:DateTimeType>{dateTimeType}</tds:DateTimeType>" +
            $"<tds:DaylightSavings>{(dateTime.DaylightSavings ? "true" : "false")}</tds:DaylightSavings>" +
            tzSection +
            $"<tds:UTCDateTime><tt:Date><tt:Year>{dateTime.UtcDateTime.Year}</tt:Year><tt:Month>{dateTime.UtcDateTime.Month}</tt:Month><tt:Day>{dateTime.UtcDateTime.Day}</tt:Day></tt:Date>" +
            $"<tt:Time><tt:Hour>{dateTime.UtcDateTime.Hour}</tt:Hour><tt:Minute>{dateTime.UtcDateTime.Minute}</tt:Minute><tt:Second>{dateTime.UtcDateTime.Second}</tt:Second></tt:Time></tds:UTCDateTime>" +
            "</tds:SetSystemDateAndTime></soap:Body>";

        return SoapEnvelopeOpen + header + body + "</soap:Envelope>";
    }

    /// <summary>
    /// Returns the first match's trimmed text, which is an empty string rather than null for an
    /// empty element, unlike Find in ParseGetDeviceInformationResponse.
    /// </summary>
    internal static string? FindDescendant(XElement scope, string localName) =>
        scope.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim();
}
