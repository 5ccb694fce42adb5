/*
 * Covers CameraXaiCgiAdapter against a LoopbackHttpDevice that enforces Digest auth for
 * admin/cam-pw. The fake device answers magicBox.cgi with device-info XML and OSD writes on
 * media.cgi with a chosen code. The tests cover a read and an OSD write, how bad parameters,
 * device codes, credentials and unknown operations map to outcomes, and an unreachable address.
 * The last test shows ConfigCommandRunner choosing the adapter by device type and turning a JSON
 * payload into write parameters.
 */
using System.Text.Json;
using System.Xml.Linq;
using ZaltaTro.Core.Config;
using ZaltaTro.Core.DeviceAdapters;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.SyncAgent.Polling;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.DeviceAdapters;

public class CameraXaiAdapterTests
{
    /// <summary>A camera_xai on loopback behind Digest for admin/cam-pw; OSD writes answer the given code.</summary>
    private static LoopbackHttpDevice StartCamera(string osdCode = "0") => new((request, _) => request.Url!.AbsolutePath switch
    {
        "/cgi-bin/magicBox.cgi" => (200, """<root name="lobby" mac_addr="00:11:22:33:44:55" ip="127.0.0.1" version="V5.2.1" serial="SN9" device_id="d9"/>"""),
        "/cgi/media.cgi" when request.QueryString["set"] == "osd" => (200, $"<root><code>{osdCode}</code><error>osd locked</error></root>"),
        _ => (404, ""),
    }, ("admin", "cam-pw"));

    /// <summary>The adapter as the sync agent builds it.</summary>
    private static CameraXaiCgiAdapter NewAdapter() => new(
        new NvrCgiPollClient(new HttpClient { Timeout = TimeSpan.FromSeconds(8) }),
        new CameraXaiConfigClient(new HttpClient { Timeout = TimeSpan.FromSeconds(8) }));

    /// <summary>
    /// All values are strings, so the adapter does its own parsing. "false" must come out as "0" in
    /// the camera's XML, and the &amp; in the title must survive escaping.
    /// </summary>
    private static readonly Dictionary<string, string> Osd = new()
    {
        ["title"] = "Lobby & door", ["title_enabled"] = "1", ["date_enabled"] = "false", ["font_size"] = "3", ["transparency"] = "40",
    };

    [Fact]
    public async Task Device_info_is_read_and_an_osd_write_reaches_the_camera_cgi()
    {
        using var camera = StartCamera();
        var adapter = NewAdapter();
        var device = new DeviceContext(5, "camera_xai", camera.Address, "admin", "cam-pw");

        // The operation is written "DEVICE_INFO" here but "device_info" later, and "Set_OSD" here
        // but "set_osd" in the theory. Both forms are expected to be recognised.
        var read = await adapter.ReadAsync(device, new ReadRequest("DEVICE_INFO", "r-1"));
        var write = await adapter.WriteAsync(device, new WriteRequest("Set_OSD", "w-1", Parameters: Osd));

        Assert.Equal(ReadOutcome.Success, read.Outcome);
        Assert.Equal(("lobby", "SN9", "V5.2.1"), (read.Data!["name"], read.Data["serial"], read.Data["version"]));
        Assert.Equal(WriteResult.Ok("w-1"), write);
        var sent = camera.Requests.Single(r => r.PathAndQuery.StartsWith("/cgi/media.cgi"));
        // Takes everything after "data=" in the request line, unescapes it, parses it as XML and
        // takes its osd element.
        var osd = XElement.Parse(Uri.UnescapeDataString(sent.PathAndQuery[(sent.PathAndQuery.IndexOf("data=") + 5)..])).Element("osd")!;
        // font_size and transparency are sent as attributes of osd. The title text comes back with
        // its & intact. The enabled flags map "1" to "1" and "false" to "0".
        Assert.Equal(("3", "40", "Lobby & door", "1", "0"),
            ((string)osd.Attribute("font_size")!, (string)osd.Attribute("transparency")!, osd.Element("title")!.Value,
             (string)osd.Element("title")!.Attribute("on")!, (string)osd.Element("date")!.Attribute("on")!));
    }

    [Theory]
    [InlineData("set_osd", "cam-pw", "font_size", "4", "0", WriteOutcome.InvalidParameters)]
    [InlineData("set_osd", "cam-pw", "title_enabled", "yes", "0", WriteOutcome.InvalidParameters)]
    [InlineData("set_osd", "cam-pw", "transparency", "", "0", WriteOutcome.InvalidParameters)]
    [InlineData("set_osd", "cam-pw", null, null, "7", WriteOutcome.TransportError)]
    [InlineData("set_osd", "wrong", null, null, "0", WriteOutcome.AuthRejected)]
    [InlineData("set_osd", "", null, null, "0", WriteOutcome.AuthRejected)]
    [InlineData("factory_reset", "cam-pw", null, null, "0", WriteOutcome.UnsupportedOperation)]
    public async Task Write_failures_map_to_their_outcome(string operation, string password, string? key, string? value, string osdCode, WriteOutcome expected)
    {
        using var camera = StartCamera(osdCode);
        var parameters = new Dictionary<string, string>(Osd);
        // A null key leaves the base OSD parameters unchanged, so only the password, the device
        // code or the operation differs.
        if (key is not null) parameters[key] = value!;

        var result = await NewAdapter().WriteAsync(new DeviceContext(5, "camera_xai", camera.Address, "admin", password),
            new WriteRequest(operation, "w-2", Parameters: parameters));

        Assert.Equal(expected, result.Outcome);
        // Every failure outcome carries a non-empty message.
        Assert.False(string.IsNullOrEmpty(result.Message));
        // Only a well-formed write with a credential reaches the camera's CGI.
        Assert.Equal(expected is WriteOutcome.TransportError ? 1 : 0, camera.Requests.Count);
    }

    [Fact]
    public async Task Unreachable_camera_is_a_transport_error_for_reads()
    {
        // A free port with nothing listening on it, so the connection itself fails.
        var address = "127.0.0.1:" + Net.FreeTcpPort();

        var read = await NewAdapter().ReadAsync(new DeviceContext(5, "camera_xai", address, "admin", "cam-pw"), new ReadRequest("device_info", "r-2"));

        Assert.Equal(ReadOutcome.TransportError, read.Outcome);
        // A failed read carries no data at all, rather than an empty map.
        Assert.Null(read.Data);
    }

    [Fact]
    public async Task Config_command_picks_the_adapter_by_device_type_and_passes_the_payload_as_parameters()
    {
        using var camera = StartCamera();
        var runner = new ConfigCommandRunner([NewAdapter()]);
        // The payload holds typed JSON values: a bool, 0, numbers, and a null "note" that is not
        // an OSD key. The write still succeeds, so these are converted to parameters the adapter
        // accepts.
        var payload = JsonDocument.Parse("""{"title":"Gate","title_enabled":true,"date_enabled":0,"font_size":2,"transparency":10,"note":null}""").RootElement;
        // The device type is padded and upper-case, yet it still selects the camera_xai adapter.
        // RequestedAt is null.
        var command = new PendingConfigCommand("c-1", 5, " CAMERA_XAI ", "set_osd", payload, RequestedAt: null);

        var message = await runner.RunAsync(command, new DeviceContext(5, "camera_xai", camera.Address, "admin", "cam-pw"));

        // The message names the operation and the device id.
        Assert.Equal("set_osd applied to device 5", message);
        Assert.Contains("Gate", Uri.UnescapeDataString(camera.Requests.Single(r => r.PathAndQuery.StartsWith("/cgi/media.cgi")).PathAndQuery));
    }
}
