/*
 * Finds a camera's RTSP stream address in two requests to its device service URL: GetProfiles,
 * then GetStreamUri carrying the first profile token from that reply. Both requests pass through
 * PostSoapAsync. It turns an HTTP 401, or a 2xx body that looks like an auth fault, into
 * OnvifAuthenticationRequiredException, and any other non-2xx reply into HttpRequestException. A
 * digest security header is added only when a username is given. The builders and parsers are
 * static, so they can be called without a network.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Carries the stream URI together with the token of the profile it was requested for.
/// </summary>
public record OnvifStreamUriResult(string Uri, string ProfileToken);

/// <summary>
/// Thrown when an ONVIF device rejects credentials/unauthenticated access —
/// either a real HTTP 401, or a SOAP Fault in a successful response whose body indicates
/// missing/wrong credentials. Distinct type so callers can treat it as a definitive
/// "needs credentials" signal rather than a transient infrastructure error to retry.
/// </summary>
public class OnvifAuthenticationRequiredException : Exception
{
    public OnvifAuthenticationRequiredException(string message) : base(message)
    {
    }
}

/// <summary>
/// Basic ONVIF Media service client: GetProfiles/GetStreamUri to
/// discover a camera's real RTSP endpoint instead of guessing it.
/// Authenticated requests are SOAP 1.2 with a WS-UsernameToken (username + base64-SHA1 digest),
/// sent as UTF-8 <c>application/soap+xml</c> to the device's <c>device_service</c>.
/// Parsing goes through <see cref="System.Xml.Linq.XDocument"/>, never regex.
/// </summary>
public class OnvifMediaClient : IOnvifMediaClient
{
    /// <summary>
    /// Injected, shared by both requests of one lookup, and never disposed here.
    /// </summary>
    private readonly HttpClient _httpClient;

    private const string MediaNamespace = "http://www.onvif.org/ver10/media/wsdl";
    /// <summary>
    /// Same prefix set as the device client except that trt stands where tds does; the GetProfiles
    /// and GetStreamUri bodies use trt.
    /// </summary>
    private const string SoapEnvelopeOpen =
        """<?xml version="1.0" encoding="UTF-8"?><soap:Envelope xmlns:soap="http://www.w3.org/2003/05/soap-envelope" xmlns:trt="http://www.onvif.org/ver10/media/wsdl" xmlns:tt="http://www.onvif.org/ver10/schema" xmlns:wsse="http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd" xmlns:wsu="http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd">""";

    public OnvifMediaClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public static string BuildGetProfilesEnvelope(
        string? username = null,
        string? password = null,
        byte[]? nonceOverride = null,
        string? createdOverride = null)
    {
        var header = BuildOptionalSecurityHeader(username, password, nonceOverride, createdOverride);
        return SoapEnvelopeOpen + header +
               "<soap:Body><trt:GetProfiles/></soap:Body></soap:Envelope>";
    }

    public static string BuildGetStreamUriEnvelope(
        string profileToken,
        string? username = null,
        string? password = null,
        byte[]? nonceOverride = null,
        string? createdOverride = null)
    {
        var header = BuildOptionalSecurityHeader(username, password, nonceOverride, createdOverride);
        var escapedToken = System.Security.SecurityElement.Escape(profileToken);

        // Always asks for RTP unicast over RTSP; the profile token is XML-escaped because it comes
        // from the device's previous reply.
        var body = "<soap:Body><trt:GetStreamUri><trt:StreamSetup>" +
                   $"<tt:Stream>RTP-Unicast</tt:Stream><tt:Transport><tt:Protocol>RTSP</tt:Protocol></tt:Transport>" +
                   "</trt:StreamSetup>" +
                   $"<trt:ProfileToken>{escapedToken}</trt:ProfileToken>" +
                   "</trt:GetStreamUri></soap:Body>";

        return SoapEnvelopeOpen + header + body + "</soap:Envelope>";
    }

    private static string BuildOptionalSecurityHeader(
        string? username,
        string? password,
        byte[]? nonceOverride,
        string? createdOverride)
    {
        // Unauthenticated requests carry no security header.
        if (string.IsNullOrEmpty(username))
        {
            return "";
        }

        var nonce = nonceOverride ?? RandomNumberGenerator.GetBytes(16);
        var created = createdOverride ?? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

        // A null password is hashed as empty, so a username-only caller still gets a header: nonce
        // 16 + Created 20 + 0 bytes gives a 36-byte input.
        var digestInput = new byte[nonce.Length + Encoding.UTF8.GetByteCount(created) + Encoding.UTF8.GetByteCount(password ?? "")];
        var offset = 0;
        Buffer.BlockCopy(nonce, 0, digestInput, offset, nonce.Length);
        offset += nonce.Length;
        var createdBytes = Encoding.UTF8.GetBytes(created);
        Buffer.BlockCopy(createdBytes, 0, digestInput, offset, createdBytes.Length);
        offset += createdBytes.Length;
        var passwordBytes = Encoding.UTF8.GetBytes(password ?? "");
        Buffer.BlockCopy(passwordBytes, 0, digestInput, offset, passwordBytes.Length);

        // For equal nonce, created, username and password, this header is the same string the
        // device client's BuildSecurityHeader produces.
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

    public static string? ParseFirstProfileToken(string responseXml)
    {
        var doc = XDocument.Parse(responseXml);
        // Takes the first element named Profiles in document order and returns its token
        // attribute. The result is null when no such element exists or it lacks the attribute;
        // malformed XML throws XmlException.
        return doc.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "Profiles")
            ?.Attribute("token")?.Value;
    }

    public static string? ParseStreamUri(string responseXml)
    {
        var doc = XDocument.Parse(responseXml);
        var uri = doc.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "Uri")?.Value.Trim();
        // An empty or whitespace-only Uri becomes null, so the caller raises its own no-stream-URI
        // error.
        return string.IsNullOrWhiteSpace(uri) ? null : uri;
    }

    public static bool IsAuthFault(string responseXml)
    {
        try
        {
            var doc = XDocument.Parse(responseXml);
            // The checks run on the whole serialized document, so matches in element names,
            // attribute values, namespaces and text all count.
            var text = doc.ToString();
            // Either phrase alone is enough, with or without a Fault element.
            if (text.Contains("NotAuthorized", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("Sender not Authorized", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var faultElement = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault");
            // Otherwise the body needs both a Fault element and the letters auth somewhere, as in
            // Unauthorized or Authentication.
            return faultElement is not null && text.Contains("auth", StringComparison.OrdinalIgnoreCase);
        }
        catch (XmlException)
        {
            // Non-XML text is not an auth fault, so PostSoapAsync goes on to the plain status
            // check.
            return false;
        }
    }
    #region IOnvifMediaClient
    /// <summary>
    /// Anonymous variant: null credentials mean neither envelope carries a security header.
    /// </summary>
    public Task<OnvifStreamUriResult> GetStreamUriAsync(
        string deviceServiceUrl,
        CancellationToken cancellationToken = default) =>
        GetStreamUriInternalAsync(deviceServiceUrl, null, null, cancellationToken);

    public Task<OnvifStreamUriResult> GetStreamUriAsync(
        string deviceServiceUrl,
        string? username,
        string? password,
        CancellationToken cancellationToken = default) =>
        GetStreamUriInternalAsync(deviceServiceUrl, username, password, cancellationToken);

    private async Task<OnvifStreamUriResult> GetStreamUriInternalAsync(
        string deviceServiceUrl,
        string? username,
        string? password,
        CancellationToken cancellationToken)
    {
        // Both requests reuse the same credentials but build separate headers, each with its own
        // nonce and timestamp.
        var profilesEnvelope = BuildGetProfilesEnvelope(username, password);
        var profilesXml = await PostSoapAsync(deviceServiceUrl, profilesEnvelope, cancellationToken);

        // A 2xx reply without a Profiles element carrying a token, such as a fault that
        // IsAuthFault did not flag, ends here with InvalidOperationException.
        var profileToken = ParseFirstProfileToken(profilesXml)
                           ?? throw new InvalidOperationException("ONVIF device returned no media profiles.");

        var streamUriEnvelope = BuildGetStreamUriEnvelope(profileToken, username, password);
        var streamUriXml = await PostSoapAsync(deviceServiceUrl, streamUriEnvelope, cancellationToken);

        var uri = ParseStreamUri(streamUriXml)
                  ?? throw new InvalidOperationException("ONVIF device returned no stream URI for the selected profile.");

        return new OnvifStreamUriResult(uri, profileToken);
    }

    private async Task<string> PostSoapAsync(string deviceServiceUrl, string envelope, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, deviceServiceUrl)
        {
            Content = new StringContent(envelope, Encoding.UTF8, "application/soap+xml"),
        };

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read before any status check so a 2xx fault can be inspected.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);

        // The 401 check runs before the body is examined, so a 401 maps to the auth exception
        // whatever the body says.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            throw new OnvifAuthenticationRequiredException(
                $"ONVIF device at {deviceServiceUrl} requires authentication.");
        }

        // Tolerate devices signalling auth failure as a SOAP Fault in a successful response
        // rather than a proper 401.
        if (response.IsSuccessStatusCode && IsAuthFault(text))
        {
            throw new OnvifAuthenticationRequiredException(
                $"ONVIF device at {deviceServiceUrl} rejected the request as unauthorized.");
        }

        // Any other non-2xx status throws HttpRequestException; a 2xx body, fault or not, is
        // returned to the caller's parser.
        response.EnsureSuccessStatusCode();
        return text;
    }
    #endregion
}
