/*
 * Drives a camera's pan, tilt and zoom over ONVIF: GetProfileTokenAsync looks up the first media
 * profile's token, and ContinuousMoveAsync and StopAsync then name that token in each command.
 * Each public call builds a complete SOAP envelope string with a fresh WS-UsernameToken header and
 * hands it to PostSoapAsync. PostSoapAsync posts the envelope and turns HTTP errors and SOAP
 * faults into exceptions. The static builders take optional nonce and timestamp values, so with
 * both given the envelope text is repeatable.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// ONVIF PTZ service client: <c>ContinuousMove</c> and <c>Stop</c> on the first media profile,
/// posted as SOAP 1.2 with a WS-UsernameToken (username + base64-SHA1 digest) to the device's
/// service URL, the same scheme <see cref="OnvifDeviceClient"/> and
/// <see cref="OnvifMediaClient"/> use. A non-success status throws
/// <see cref="HttpRequestException"/>; a SOAP Fault in a success answer throws
/// <see cref="InvalidOperationException"/> with the device's reason.
/// </summary>
public class OnvifPtzClient : IOnvifPtzClient
{
    /// <summary>
    /// Supplied by the caller and never disposed here; every request goes through it.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Opens the envelope and declares every prefix the header and bodies use; each builder appends
    /// the header and body and closes the envelope itself.
    /// </summary>
    private const string SoapEnvelopeOpen =
        """<?xml version="1.0" encoding="UTF-8"?><soap:Envelope xmlns:soap="http://www.w3.org/2003/05/soap-envelope" xmlns:tptz="http://www.onvif.org/ver20/ptz/wsdl" xmlns:tt="http://www.onvif.org/ver10/schema" xmlns:wsse="http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd" xmlns:wsu="http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd">""";

    public OnvifPtzClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<string> GetProfileTokenAsync(string deviceServiceUrl, string username, string password,
        CancellationToken cancellationToken = default)
    {
        // The profile query goes through the same post path, so a fault here throws just as a PTZ
        // fault does.
        var xml = await PostSoapAsync(deviceServiceUrl, OnvifMediaClient.BuildGetProfilesEnvelope(username, password), cancellationToken);
        return OnvifMediaClient.ParseFirstProfileToken(xml)
               ?? throw new InvalidOperationException("ONVIF device returned no media profiles.");
    }

    public async Task ContinuousMoveAsync(string deviceServiceUrl, string username, string password, string profileToken,
        double panVelocity, double tiltVelocity, double zoomVelocity, CancellationToken cancellationToken = default)
    {
        // The body carries no Timeout element, so the move is ended only by a later StopAsync with
        // the same profile token.
        await PostSoapAsync(deviceServiceUrl,
            BuildContinuousMoveEnvelope(username, password, profileToken, panVelocity, tiltVelocity, zoomVelocity),
            cancellationToken);
    }

    public async Task StopAsync(string deviceServiceUrl, string username, string password, string profileToken,
        CancellationToken cancellationToken = default)
    {
        await PostSoapAsync(deviceServiceUrl, BuildStopEnvelope(username, password, profileToken), cancellationToken);
    }

    /// <summary>Velocities go out in invariant culture, so 0.5 never becomes "0,5".</summary>
    public static string BuildContinuousMoveEnvelope(string username, string password, string profileToken,
        double panVelocity, double tiltVelocity, double zoomVelocity,
        byte[]? nonceOverride = null, string? createdOverride = null)
    {
        // Rounds to at most three decimals and drops trailing zeros: 0.33333 becomes "0.333", 1.0
        // becomes "1", and -0.5 stays "-0.5".
        static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        return SoapEnvelopeOpen + BuildSecurityHeader(username, password, nonceOverride, createdOverride) +
               "<soap:Body><tptz:ContinuousMove>" +
               $"<tptz:ProfileToken>{System.Security.SecurityElement.Escape(profileToken)}</tptz:ProfileToken>" +
               $"<tptz:Velocity><tt:PanTilt x=\"{F(panVelocity)}\" y=\"{F(tiltVelocity)}\"/><tt:Zoom x=\"{F(zoomVelocity)}\"/></tptz:Velocity>" +
               "</tptz:ContinuousMove></soap:Body></soap:Envelope>";
    }

    /// <summary>Stops both pan/tilt and zoom.</summary>
    public static string BuildStopEnvelope(string username, string password, string profileToken,
        byte[]? nonceOverride = null, string? createdOverride = null) =>
        SoapEnvelopeOpen + BuildSecurityHeader(username, password, nonceOverride, createdOverride) +
        "<soap:Body><tptz:Stop>" +
        $"<tptz:ProfileToken>{System.Security.SecurityElement.Escape(profileToken)}</tptz:ProfileToken>" +
        "<tptz:PanTilt>true</tptz:PanTilt><tptz:Zoom>true</tptz:Zoom>" +
        "</tptz:Stop></soap:Body></soap:Envelope>";

    private async Task<string> PostSoapAsync(string deviceServiceUrl, string envelope, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, deviceServiceUrl)
        {
            Content = new StringContent(envelope, Encoding.UTF8, "application/soap+xml"),
        };
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check, but a non-success status still throws next, so
        // a fault sent with an error status surfaces as HttpRequestException without the device's
        // reason.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        response.EnsureSuccessStatusCode();
        // A success status can still carry a SOAP Fault, hence this second check.
        if (OnvifDeviceClient.HasFault(text))
        {
            throw new InvalidOperationException(
                $"ONVIF device at {deviceServiceUrl} rejected the PTZ request: " +
                (OnvifDeviceClient.ExtractFaultReason(text) ?? "(no reason given)"));
        }
        return text;
    }

    /// <summary>
    /// WS-UsernameToken header: PasswordDigest = Base64(SHA1(nonce + created + password)).
    /// </summary>
    private static string BuildSecurityHeader(string username, string password, byte[]? nonceOverride, string? createdOverride)
    {
        // Sixteen fresh random bytes per envelope, so no two requests share a nonce unless one is
        // passed in.
        var nonce = nonceOverride ?? RandomNumberGenerator.GetBytes(16);
        // This exact string is both hashed and sent, so the device checks the digest against the
        // same text; when generated it is UTC to the second.
        var created = createdOverride ?? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        // The raw nonce bytes, not their base64, come first, then the UTF-8 timestamp and
        // password; the password itself never goes into the envelope.
        var digest = Convert.ToBase64String(SHA1.HashData(
            nonce.Concat(Encoding.UTF8.GetBytes(created)).Concat(Encoding.UTF8.GetBytes(password)).ToArray()));
        // Only the username is XML-escaped; the digest and nonce are base64, and a generated
        // timestamp holds no markup characters.
        return "<soap:Header><wsse:Security soap:mustUnderstand=\"1\"><wsse:UsernameToken>" +
               $"<wsse:Username>{System.Security.SecurityElement.Escape(username)}</wsse:Username>" +
               $"<wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest\">{digest}</wsse:Password>" +
               $"<wsse:Nonce EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary\">{Convert.ToBase64String(nonce)}</wsse:Nonce>" +
               $"<wsu:Created>{created}</wsu:Created>" +
               "</wsse:UsernameToken></wsse:Security></soap:Header>";
    }
}
