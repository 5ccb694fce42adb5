using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// One ONVIF device that answered a WS-Discovery probe: its first device-service address
/// (<c>XAddr</c>) and whether it announced itself as a recorder (NVR) rather than a camera.
/// </summary>
public record OnvifDiscoveredDevice(string XAddr, bool IsNvr);

/// <summary>
/// WS-Discovery (SOAP-over-UDP) probe: sends a <c>Probe</c> for ONVIF video transmitters and
/// for ONVIF devices in general to the WS-Discovery multicast group (239.255.255.250:3702) and
/// collects the <c>ProbeMatches</c> that answer it until the time window closes. Answers to
/// other probes are ignored by their <c>RelatesTo</c>; a device that answers both probes is
/// listed once.
/// </summary>
public class OnvifWsDiscoveryClient : IOnvifWsDiscoveryClient
{
    public static readonly IPEndPoint MulticastEndpoint = new(IPAddress.Parse("239.255.255.250"), 3702);

    private const string ProbeTemplate =
        """<?xml version="1.0" encoding="UTF-8"?><s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope" xmlns:a="http://schemas.xmlsoap.org/ws/2004/08/addressing" xmlns:d="http://schemas.xmlsoap.org/ws/2005/04/discovery" xmlns:dn="http://www.onvif.org/ver10/network/wsdl" xmlns:tds="http://www.onvif.org/ver10/device/wsdl"><s:Header><a:Action s:mustUnderstand="1">http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</a:Action><a:MessageID>{0}</a:MessageID><a:ReplyTo><a:Address>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</a:Address></a:ReplyTo><a:To s:mustUnderstand="1">urn:schemas-xmlsoap-org:ws:2005:04:discovery</a:To></s:Header><s:Body><d:Probe><d:Types>{1}</d:Types></d:Probe></s:Body></s:Envelope>""";

    private readonly IPEndPoint _probeEndpoint;

    /// <param name="probeEndpoint">Where probes go; the WS-Discovery multicast group unless set.</param>
    public OnvifWsDiscoveryClient(IPEndPoint? probeEndpoint = null)
    {
        _probeEndpoint = probeEndpoint ?? MulticastEndpoint;
    }

    public async Task<IReadOnlyList<OnvifDiscoveredDevice>> DiscoverAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        var messageIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var types in new[] { "dn:NetworkVideoTransmitter", "tds:Device" })
        {
            var messageId = "uuid:" + Guid.NewGuid();
            messageIds.Add(messageId);
            var datagram = Encoding.UTF8.GetBytes(string.Format(ProbeTemplate, messageId, types));
            await udp.SendAsync(datagram, _probeEndpoint, cancellationToken);
        }

        var found = new Dictionary<string, OnvifDiscoveredDevice>(StringComparer.OrdinalIgnoreCase);
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(timeout);
        while (true)
        {
            UdpReceiveResult received;
            try
            {
                received = await udp.ReceiveAsync(window.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The window closed: whatever answered in time is the result.
                break;
            }

            foreach (var device in ParseProbeMatches(Encoding.UTF8.GetString(received.Buffer), messageIds))
            {
                found.TryAdd(device.XAddr, device);
            }
        }

        return found.Values.ToList();
    }

    /// <summary>
    /// The devices in one <c>ProbeMatches</c> reply to one of <paramref name="messageIds"/>.
    /// A reply that is not XML, answers another probe, or names no HTTP address yields nothing.
    /// </summary>
    public static IReadOnlyList<OnvifDiscoveredDevice> ParseProbeMatches(string reply, IReadOnlySet<string> messageIds)
    {
        XDocument doc;
        try
        {
            doc = XDocument.Parse(reply);
        }
        catch (XmlException)
        {
            return Array.Empty<OnvifDiscoveredDevice>();
        }

        var relatesTo = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "RelatesTo")?.Value.Trim();
        if (relatesTo is null || !messageIds.Contains(relatesTo))
        {
            return Array.Empty<OnvifDiscoveredDevice>();
        }

        var devices = new List<OnvifDiscoveredDevice>();
        foreach (var match in doc.Descendants().Where(e => e.Name.LocalName == "ProbeMatch"))
        {
            string Child(string localName) =>
                match.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim() ?? string.Empty;

            // XAddrs is a space-separated list; the first HTTP(S) address is the device service.
            var xAddr = Child("XAddrs")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(a => a.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                     || a.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
            if (xAddr is null)
            {
                continue;
            }

            devices.Add(new OnvifDiscoveredDevice(xAddr, IsRecorder(Child("Types"), Child("Scopes"))));
        }
        return devices;
    }

    /// <summary>
    /// A recorder announces the storage device type, or an NVR / recorder type or hardware in its
    /// scopes; a camera announces only NetworkVideoTransmitter.
    /// </summary>
    private static bool IsRecorder(string types, string scopes) =>
        types.Contains("NetworkVideoStorage", StringComparison.OrdinalIgnoreCase)
        || scopes.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(scope =>
            scope.Contains("/type/NVR", StringComparison.OrdinalIgnoreCase)
            || scope.Contains("/type/Network_Video_Storage", StringComparison.OrdinalIgnoreCase)
            || scope.Contains("/type/Network_Video_Recorder", StringComparison.OrdinalIgnoreCase)
            || scope.Contains("/hardware/NVR", StringComparison.OrdinalIgnoreCase));
}
