// Stand-in for the cloud server: starts CloudStandInServer on 127.0.0.1 with the tokens, devices,
// commands and relay requests given on the command line / in a JSON state file.
using System.Text.Json;
using ZaltaTro.CloudStandIn;

var port = 0;
var tokens = new List<string>();
string? statePath = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--token": tokens.Add(args[i + 1]); break;
        case "--state": statePath = args[i + 1]; break;
        default:
            Console.Error.WriteLine($"unknown argument {args[i]}");
            return 2;
    }
}

if (tokens.Count == 0)
{
    Console.Error.WriteLine("usage: --token TOKEN [--token TOKEN2] [--port PORT] [--state state.json]");
    return 2;
}

using var server = new CloudStandInServer(tokens) { RequestLogged = Console.WriteLine };
if (statePath is not null)
{
    // {"devices":[{"id":1,"name":"cam","mac":"..","ip":"127.0.0.1:8081","device_type":"camera_xai","site_id":1}],
    //  "commands":[{"command_id":"c1","device_id":1,"device_type":"camera_xai","tab_or_action":"reboot","config_payload":{}}],
    //  "relay_requests":[{"clip_id":"k1","segment_path":"/path/seg.mp4","camera_mac":".."}]}
    using var state = JsonDocument.Parse(File.ReadAllText(statePath));
    var root = state.RootElement;
    if (root.TryGetProperty("devices", out var devices))
        foreach (var d in devices.EnumerateArray())
            server.AddDevice(new StandInDevice(
                d.GetProperty("id").GetInt32(),
                d.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "",
                d.TryGetProperty("mac", out var mac) ? mac.GetString() ?? "" : "",
                d.GetProperty("ip").GetString() ?? "",
                d.GetProperty("device_type").GetString() ?? "",
                d.TryGetProperty("site_id", out var site) && site.ValueKind == JsonValueKind.Number ? site.GetInt32() : null));
    if (root.TryGetProperty("commands", out var commands))
        foreach (var c in commands.EnumerateArray())
            server.QueueCommand(new StandInCommand(
                c.GetProperty("command_id").GetString() ?? "",
                c.GetProperty("device_id").GetInt32(),
                c.GetProperty("device_type").GetString() ?? "",
                c.GetProperty("tab_or_action").GetString() ?? "",
                c.TryGetProperty("config_payload", out var payload) ? payload.GetRawText() : "{}"));
    if (root.TryGetProperty("relay_requests", out var relays))
        foreach (var r in relays.EnumerateArray())
            server.QueueRelayRequest(new StandInRelayRequest(
                r.GetProperty("clip_id").GetString() ?? "",
                r.GetProperty("segment_path").GetString() ?? "",
                r.GetProperty("camera_mac").GetString() ?? ""));
}

server.Start(port);
Console.WriteLine($"cloud stand-in listening on {server.BaseUrl} (Ctrl+C stops)");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
foreach (var result in server.Results)
    Console.WriteLine($"result {result.CommandId}: success={result.Success} {result.Message}");
return 0;
