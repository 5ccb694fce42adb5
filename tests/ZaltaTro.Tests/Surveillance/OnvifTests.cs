using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Surveillance;

/// <summary>
/// An ONVIF camera's device service on 127.0.0.1: checks each WS-UsernameToken digest
/// (Base64(SHA1(nonce + created + password))) and answers the Device, Media and PTZ calls the
/// app makes; a bad token gets a SOAP NotAuthorized fault.
/// </summary>
internal sealed class LoopbackOnvifCamera : IDisposable
{
    /// <summary>
    /// SOAP 1.2 envelope; {0} takes the body content.
    /// </summary>
    private const string Env = """<s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope" xmlns:tt="http://www.onvif.org/ver10/schema"><s:Body>{0}</s:Body></s:Envelope>""";
    private readonly LoopbackHttp _http;
    public readonly List<string> PtzCalls = new();
    public string Password = "onvif1";
    public string Profiles = """<trt:GetProfilesResponse xmlns:trt="http://www.onvif.org/ver10/media/wsdl"><trt:Profiles token="Profile_1" fixed="true"/></trt:GetProfilesResponse>""";
    /// <summary>
    /// While this is null, PTZ calls succeed.
    /// </summary>
    public string? PtzFault;

    public LoopbackOnvifCamera()
    {
        // Any other path gets 404, which the test expects to surface as HttpRequestException.
        _http = new LoopbackHttp((request, body) => request.Url!.AbsolutePath == "/onvif/device_service"
            ? Answer(XDocument.Parse(body))
            : new Reply(404, ""));
    }

    public string ServiceUrl => $"http://{_http.Address}/onvif/device_service";
    public IReadOnlyList<LoopbackHttp.Request> Requests => _http.Requests;

    public void Dispose() => _http.Dispose();

    private static Reply Soap(string body, int status = 200) => new(status, string.Format(Env, body), "application/soap+xml");

    private Reply Answer(XDocument request)
    {
        // The call is the first element directly under Body.
        var call = request.Descendants().First(e => e.Parent?.Name.LocalName == "Body");
        // The clock is answered before the token check, so it needs no credentials. The date is a
        // leap day.
        if (call.Name.LocalName == "GetSystemDateAndTime")
            return Soap("<GetSystemDateAndTimeResponse><SystemDateAndTime><tt:DateTimeType>NTP</tt:DateTimeType><tt:DaylightSavings>true</tt:DaylightSavings><tt:TimeZone><tt:TZ>CET-1CEST</tt:TZ></tt:TimeZone><tt:UTCDateTime><tt:Time><tt:Hour>13</tt:Hour><tt:Minute>4</tt:Minute><tt:Second>5</tt:Second></tt:Time><tt:Date><tt:Year>2024</tt:Year><tt:Month>2</tt:Month><tt:Day>29</tt:Day></tt:Date></tt:UTCDateTime></SystemDateAndTime></GetSystemDateAndTimeResponse>");
        // The NotAuthorized fault goes out with status 200, not 401.
        if (!TokenValid(request))
            return Soap("<s:Fault><s:Code><s:Value>s:Sender</s:Value><s:Subcode><s:Value>ter:NotAuthorized</s:Value></s:Subcode></s:Code><s:Reason><s:Text xml:lang=\"en\">Sender not Authorized</s:Text></s:Reason></s:Fault>");
        // Without formatting, the recorded XML matches exactly, attributes included.
        string Child(string name) => call.Descendants().First(e => e.Name.LocalName == name).ToString(SaveOptions.DisableFormatting);
        switch (call.Name.LocalName)
        {
            case "GetDeviceInformation":
                // HardwareId is a single space, and the client is expected to return null for it.
                return Soap("<GetDeviceInformationResponse><Manufacturer>Acme</Manufacturer><Model>IPC-4</Model><FirmwareVersion>2.1</FirmwareVersion><SerialNumber>S-1</SerialNumber><HardwareId> </HardwareId></GetDeviceInformationResponse>");
            case "GetProfiles":
                return Soap(Profiles);
            case "GetStreamUri":
                var token = call.Descendants().First(e => e.Name.LocalName == "ProfileToken").Value;
                // The URI ends with the profile token, so the test sees which profile was asked
                // for.
                return Soap($"<GetStreamUriResponse><MediaUri><tt:Uri>rtsp://10.1.1.4:554/{token}</tt:Uri></MediaUri></GetStreamUriResponse>");
            case "ContinuousMove" or "Stop":
                lock (PtzCalls) PtzCalls.Add(call.Name.LocalName + " " + Child("ProfileToken") + (call.Name.LocalName == "Stop" ? "" : Child("Velocity")));
                return PtzFault is null ? Soap("<PtzResponse/>") : Soap($"<s:Fault><s:Reason><s:Text>{PtzFault}</s:Text></s:Reason></s:Fault>");
            default:
                return Soap("<s:Fault><s:Reason><s:Text>Action not supported</s:Text></s:Reason></s:Fault>", 400);
        }
    }

    private bool TokenValid(XDocument request)
    {
        string? Find(string name) => request.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        // Only user admin is accepted, and a missing Nonce or Created fails the check.
        if (Find("Username") is not "admin" || Find("Nonce") is not { } nonce || Find("Created") is not { } created) return false;
        // The nonce is Base64-decoded to bytes before created and password are appended as UTF-8.
        var digest = SHA1.HashData(Convert.FromBase64String(nonce).Concat(Encoding.UTF8.GetBytes(created + Password)).ToArray());
        return Find("Password") == Convert.ToBase64String(digest);
    }
}

public class OnvifTests
{
    [Fact]
    public async Task Device_information_clock_stream_uri_and_ptz_reach_the_camera_with_a_valid_token()
    {
        using var camera = new LoopbackOnvifCamera();
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        var culture = CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma; the PTZ velocities must still use a point.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var info = await new OnvifDeviceClient(http).GetDeviceInformationAsync(camera.ServiceUrl, "admin", "onvif1");
            var clock = await new OnvifDeviceClient(http).GetSystemDateAndTimeAsync(camera.ServiceUrl);
            var stream = await new OnvifMediaClient(http).GetStreamUriAsync(camera.ServiceUrl, "admin", "onvif1");
            var ptz = new OnvifPtzClient(http);
            var token = await ptz.GetProfileTokenAsync(camera.ServiceUrl, "admin", "onvif1");
            await ptz.ContinuousMoveAsync(camera.ServiceUrl, "admin", "onvif1", token, 0.5, -0.25, 0);
            await ptz.StopAsync(camera.ServiceUrl, "admin", "onvif1", token);

            // A blank HardwareId comes back as null.
            Assert.Equal(new OnvifDeviceInfo("Acme", "IPC-4", "2.1", "S-1", null!), info);
            Assert.Equal(new OnvifSystemDateTime("NTP", true, "CET-1CEST", new DateTime(2024, 2, 29, 13, 4, 5, DateTimeKind.Utc)), clock);
            Assert.Equal(new OnvifStreamUriResult("rtsp://10.1.1.4:554/Profile_1", "Profile_1"), stream);
            Assert.Equal("Profile_1", token);
            // Velocities in invariant culture, whatever the operator's locale.
            Assert.Contains("PanTilt x=\"0.5\" y=\"-0.25\"", camera.PtzCalls[0]);
            Assert.StartsWith("Stop", camera.PtzCalls[1]);
            Assert.All(camera.Requests, r => Assert.Equal("POST", r.Method));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void The_token_created_time_and_the_set_clock_are_written_in_the_invariant_form_in_any_locale()
    {
        var culture = CultureInfo.CurrentCulture;
        // th-TH uses the Thai Buddhist calendar, so a year formatted in the current culture would
        // read 543 higher, 2567 for 2024.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            var envelopes = new[]
            {
                OnvifDeviceClient.BuildSetSystemDateAndTimeEnvelope("admin", "pw", new OnvifSystemDateTime("Manual", false, "", new DateTime(2024, 2, 29, 13, 4, 5, DateTimeKind.Utc))),
                OnvifMediaClient.BuildGetProfilesEnvelope("admin", "pw"),
                OnvifPtzClient.BuildStopEnvelope("admin", "pw", "Profile_1"),
            };

            foreach (var envelope in envelopes)
            {
                var created = XDocument.Parse(envelope).Descendants().Single(e => e.Name.LocalName == "Created").Value;
                Assert.Equal(DateTime.UtcNow.Year, DateTime.ParseExact(created, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture).Year);
            }
            // The set-clock envelope writes the date before the time.
            Assert.Contains("<tds:UTCDateTime><tt:Date><tt:Year>2024</tt:Year><tt:Month>2</tt:Month><tt:Day>29</tt:Day></tt:Date><tt:Time>", envelopes[0]);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task Rejections_surface_as_the_failure_each_caller_handles()
    {
        using var camera = new LoopbackOnvifCamera { PtzFault = "Pan limit reached" };
        var http = new HttpClient();
        var ptz = new OnvifPtzClient(http);

        // A wrong password answered with a NotAuthorized fault on 200 still means "needs credentials".
        await Assert.ThrowsAsync<OnvifAuthenticationRequiredException>(
            () => new OnvifMediaClient(http).GetStreamUriAsync(camera.ServiceUrl, "admin", "wrong"));
        // A PTZ fault on 200 becomes InvalidOperationException carrying the fault's reason.
        var move = await Assert.ThrowsAsync<InvalidOperationException>(
            () => ptz.ContinuousMoveAsync(camera.ServiceUrl, "admin", "onvif1", "Profile_1", 1, 0, 0));
        Assert.Contains("Pan limit reached", move.Message);
        // Setting the clock with a bad password reports the fault text rather than raising the
        // authentication exception.
        var set = await Assert.ThrowsAsync<InvalidOperationException>(() => new OnvifDeviceClient(http).SetSystemDateAndTimeAsync(
            camera.ServiceUrl, "admin", "wrong", new OnvifSystemDateTime("Manual", false, "", DateTime.UtcNow)));
        Assert.Contains("Sender not Authorized", set.Message);
        await Assert.ThrowsAsync<HttpRequestException>(() => new OnvifDeviceClient(http).GetDeviceInformationAsync(camera.ServiceUrl + "/missing", "admin", "onvif1"));

        camera.Profiles = "<trt:GetProfilesResponse xmlns:trt=\"http://www.onvif.org/ver10/media/wsdl\"/>";
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => ptz.GetProfileTokenAsync(camera.ServiceUrl, "admin", "onvif1"));
        Assert.Contains("no media profiles", none.Message);
    }

    [Fact]
    public async Task Ws_discovery_collects_each_device_once_and_tells_recorders_from_cameras()
    {
        var probes = new List<string>();
        // Each probe gets several datagrams back.
        using var responder = new LoopbackUdp(probe =>
        {
            var doc = XDocument.Parse(Encoding.UTF8.GetString(probe));
            var id = doc.Descendants().First(e => e.Name.LocalName == "MessageID").Value;
            lock (probes) probes.Add(doc.Descendants().First(e => e.Name.LocalName == "Types").Value);
            return new[]
            {
                Matches(id, ("dn:NetworkVideoTransmitter", "onvif://www.onvif.org/type/video_encoder", "http://127.0.0.1:8001/onvif/device_service http://[fe80::1]/onvif/device_service")),
                Matches(id, ("tds:Device", "onvif://www.onvif.org/type/NVR onvif://www.onvif.org/name/Rec", "http://127.0.0.1:8002/onvif/device_service"),
                            ("tds:Device", "", "urn:uuid:no-http-address")),
                Matches("uuid:someone-else", ("dn:NetworkVideoTransmitter", "", "http://127.0.0.1:8003/onvif/device_service")),
                "not xml at all",
            }.Select(Encoding.UTF8.GetBytes);
        });
        var client = new OnvifWsDiscoveryClient(responder.Endpoint);

        var found = await client.DiscoverAsync(TimeSpan.FromSeconds(1));

        // One probe goes out for each device type.
        Assert.Equal(new[] { "dn:NetworkVideoTransmitter", "tds:Device" }, probes);
        // Each device appears once. The results are ordered because arrival order is not fixed.
        Assert.Equal(new[] { new OnvifDiscoveredDevice("http://127.0.0.1:8001/onvif/device_service", false), new OnvifDiscoveredDevice("http://127.0.0.1:8002/onvif/device_service", true) },
            found.OrderBy(d => d.XAddr));
    }

    /// <summary>
    /// Builds a ProbeMatches reply whose RelatesTo names the probe it answers.
    /// </summary>
    private static string Matches(string relatesTo, params (string Types, string Scopes, string XAddrs)[] matches) =>
        $"""<s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope" xmlns:a="http://schemas.xmlsoap.org/ws/2004/08/addressing" xmlns:d="http://schemas.xmlsoap.org/ws/2005/04/discovery"><s:Header><a:RelatesTo>{relatesTo}</a:RelatesTo></s:Header><s:Body><d:ProbeMatches>{string.Concat(matches.Select(m => $"<d:ProbeMatch><d:Types>{m.Types}</d:Types><d:Scopes>{m.Scopes}</d:Scopes><d:XAddrs>{m.XAddrs}</d:XAddrs></d:ProbeMatch>"))}</d:ProbeMatches></s:Body></s:Envelope>""";
}
