// Stand-in for the cloud server (which commands other machines and can't be had here): a
// loopback-only HTTP listener holding, in memory, the devices, config commands and relay
// requests it is given, and answering just the paths the sync agent calls.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZaltaTro.CloudStandIn;

public sealed record StandInDevice(int Id, string Name, string Mac, string Ip, string DeviceType, int? SiteId = null);

/// <summary>ConfigPayloadJson is the command's config_payload as JSON text.</summary>
public sealed record StandInCommand(string CommandId, int DeviceId, string DeviceType, string TabOrAction, string ConfigPayloadJson = "{}");

public sealed record StandInRelayRequest(string ClipId, string SegmentPath, string CameraMac);

public sealed record StandInCommandResult(string CommandId, bool Success, string? Message, string? AttemptToken);

public sealed class CloudStandInServer : IDisposable
{
    private readonly object _gate = new();
    private readonly HashSet<string> _tokens;
    private readonly List<StandInDevice> _devices = new();
    private readonly Dictionary<int, string> _statusById = new();
    private readonly List<(StandInCommand Command, string? AttemptToken, DateTimeOffset LeaseUntil, bool Done)> _commands = new();
    private readonly List<StandInRelayRequest> _relayRequests = new();
    private readonly List<(int DeviceId, string Status)> _heartbeats = new();
    private readonly List<StandInCommandResult> _results = new();
    private readonly Dictionary<string, byte[]> _uploads = new();
    private HttpListener _listener = new();
    private Task? _loop;

    /// <param name="acceptedTokens">Bearer tokens the stand-in accepts; any other gets 401.</param>
    public CloudStandInServer(IEnumerable<string> acceptedTokens)
    {
        _tokens = new HashSet<string>(acceptedTokens, StringComparer.Ordinal);
    }

    /// <summary>http://127.0.0.1:PORT once started.</summary>
    public string BaseUrl { get; private set; } = string.Empty;

    public Action<string>? RequestLogged { get; set; }

    /// <summary>Listens on 127.0.0.1 only; port 0 picks a free one.</summary>
    public void Start(int port = 0)
    {
        // A picked port can be taken by another socket before the listener binds it: pick again.
        for (var attempt = 1; ; attempt++)
        {
            var chosen = port;
            if (chosen == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                chosen = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUrl = $"http://127.0.0.1:{chosen}";
            _listener.Prefixes.Add(BaseUrl + "/");
            try
            {
                _listener.Start();
                break;
            }
            catch (HttpListenerException) when (port == 0 && attempt < 5)
            {
                // Not closed: closing a listener whose bind failed tries to bind that port again.
                _listener = new HttpListener();
            }
        }
        _loop = Task.Run(AcceptLoopAsync);
    }

    public void AddDevice(StandInDevice device)
    {
        lock (_gate) { _devices.Add(device); _statusById[device.Id] = "unknown"; }
    }

    public void QueueCommand(StandInCommand command)
    {
        lock (_gate) _commands.Add((command, null, DateTimeOffset.MinValue, false));
    }

    public void QueueRelayRequest(StandInRelayRequest request)
    {
        lock (_gate) _relayRequests.Add(request);
    }

    public IReadOnlyList<(int DeviceId, string Status)> Heartbeats { get { lock (_gate) return _heartbeats.ToList(); } }

    public IReadOnlyList<StandInCommandResult> Results { get { lock (_gate) return _results.ToList(); } }

    /// <summary>Uploaded relay clips by clip id: the uploaded file's bytes.</summary>
    public IReadOnlyDictionary<string, byte[]> Uploads { get { lock (_gate) return new Dictionary<string, byte[]>(_uploads); } }

    public void Dispose()
    {
        if (_listener.IsListening)
            _listener.Stop();
        _listener.Close();
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        int status;
        string body;
        try
        {
            (status, body) = Authorized(request) ? Route(request, path) : (401, "{\"detail\":\"Not authenticated\"}");
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            (status, body) = (400, JsonSerializer.Serialize(new { detail = ex.Message }));
        }
        RequestLogged?.Invoke($"{request.HttpMethod} {request.Url.PathAndQuery} -> {status}");

        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private bool Authorized(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"];
        return header is not null && header.StartsWith("Bearer ", StringComparison.Ordinal) && _tokens.Contains(header["Bearer ".Length..]);
    }

    private (int Status, string Body) Route(HttpListenerRequest request, string path)
    {
        var method = request.HttpMethod;
        var segments = path.Trim('/').Split('/');
        lock (_gate)
        {
            if (method == "GET" && path == "/api/tokens/usage")
                return (200, JsonSerializer.Serialize(new { requests = _heartbeats.Count + _results.Count }));
            if (method == "GET" && path == "/api/devices")
                return (200, ListDevices(request));
            if (method == "PATCH" && segments is ["api", "devices", var id, "heartbeat"])
                return Heartbeat(int.Parse(id), ReadBody(request));
            if (method == "POST" && path == "/api/sync-agent/claim-config-commands")
                return (200, Claim(request));
            if (method == "POST" && path == "/api/sync-agent/config-command-result")
                return Report(ReadBody(request));
            if (method == "GET" && path == "/api/recordings/pending-relay-requests")
                return (200, JsonSerializer.Serialize(_relayRequests.Select(r => new { clip_id = r.ClipId, segment_path = r.SegmentPath, camera_mac = r.CameraMac })));
            if (method == "POST" && segments is ["api", "recordings", var clipId, "relay-upload"])
                return RelayUpload(clipId, request);
        }
        return (404, "{\"detail\":\"Not Found\"}");
    }

    private string ListDevices(HttpListenerRequest request)
    {
        var limit = int.TryParse(request.QueryString["limit"], out var l) ? l : 100;
        var offset = int.TryParse(request.QueryString["offset"], out var o) ? o : 0;
        int? siteId = int.TryParse(request.QueryString["site_id"], out var s) ? s : null;
        var page = _devices
            .Where(d => siteId is null || d.SiteId == siteId)
            .Skip(offset)
            .Take(limit)
            .Select(d => new { id = d.Id, name = d.Name, mac = d.Mac, ip = d.Ip, status = _statusById[d.Id], model = "", device_type = d.DeviceType, site_id = d.SiteId });
        return JsonSerializer.Serialize(page);
    }

    private (int, string) Heartbeat(int deviceId, string body)
    {
        if (!_statusById.ContainsKey(deviceId))
            return (404, "{\"detail\":\"Device not found\"}");
        var status = JsonNode.Parse(body)?["status"]?.GetValue<string>() ?? "online";
        _statusById[deviceId] = status;
        _heartbeats.Add((deviceId, status));
        return (200, JsonSerializer.Serialize(new { id = deviceId, status }));
    }

    /// <summary>
    /// Leases up to max_commands open commands for lease_seconds, each with a fresh attempt token;
    /// a command whose lease ran out is handed out again.
    /// </summary>
    private string Claim(HttpListenerRequest request)
    {
        var max = int.TryParse(request.QueryString["max_commands"], out var m) ? m : 25;
        var leaseSeconds = int.TryParse(request.QueryString["lease_seconds"], out var ls) ? ls : 300;
        var now = DateTimeOffset.UtcNow;
        var claimed = new List<object>();
        for (var i = 0; i < _commands.Count && claimed.Count < max; i++)
        {
            var entry = _commands[i];
            if (entry.Done || entry.LeaseUntil > now)
                continue;
            var token = Guid.NewGuid().ToString("N");
            var leaseUntil = now.AddSeconds(leaseSeconds);
            _commands[i] = (entry.Command, token, leaseUntil, false);
            claimed.Add(new
            {
                command_id = entry.Command.CommandId,
                device_id = entry.Command.DeviceId,
                device_type = entry.Command.DeviceType,
                tab_or_action = entry.Command.TabOrAction,
                config_payload = JsonNode.Parse(entry.Command.ConfigPayloadJson),
                attempt_token = token,
                lease_expires_at = leaseUntil.ToString("O"),
            });
        }
        return JsonSerializer.Serialize(new { commands = claimed });
    }

    /// <summary>Accepts a result only with the attempt token of the command's current lease.</summary>
    private (int, string) Report(string body)
    {
        var node = JsonNode.Parse(body) ?? throw new JsonException("empty body");
        var commandId = node["command_id"]?.GetValue<string>() ?? throw new JsonException("command_id missing");
        var attemptToken = node["attempt_token"]?.GetValue<string>();
        var index = _commands.FindIndex(c => c.Command.CommandId == commandId);
        if (index < 0)
            return (404, "{\"detail\":\"Command not found\"}");
        var entry = _commands[index];
        if (entry.Done || entry.AttemptToken is null || entry.AttemptToken != attemptToken)
            return (409, "{\"detail\":\"Stale or unknown attempt token\"}");
        _commands[index] = (entry.Command, entry.AttemptToken, entry.LeaseUntil, true);
        var result = new StandInCommandResult(
            commandId,
            node["success"]?.GetValue<bool>() ?? false,
            node["result_message"]?.GetValue<string>(),
            attemptToken);
        _results.Add(result);
        return (200, JsonSerializer.Serialize(new { ok = true }));
    }

    /// <summary>Keeps the multipart "file" part's bytes and takes the clip off the pending list.</summary>
    private (int, string) RelayUpload(string clipId, HttpListenerRequest request)
    {
        var index = _relayRequests.FindIndex(r => r.ClipId == clipId);
        if (index < 0)
            return (404, "{\"detail\":\"No pending relay request\"}");
        var boundary = request.ContentType?.Split(';')
            .Select(p => p.Trim())
            .FirstOrDefault(p => p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))?["boundary=".Length..].Trim('"')
            ?? throw new FormatException("multipart boundary missing");
        using var buffer = new MemoryStream();
        request.InputStream.CopyTo(buffer);
        var file = FilePart(buffer.ToArray(), boundary) ?? throw new FormatException("file part missing");
        _uploads[clipId] = file;
        _relayRequests.RemoveAt(index);
        return (200, JsonSerializer.Serialize(new { clip_id = clipId, bytes = file.Length }));
    }

    private static byte[]? FilePart(byte[] body, string boundary)
    {
        var latin = Encoding.Latin1.GetString(body);
        var delimiter = "--" + boundary;
        foreach (var part in latin.Split(delimiter))
        {
            var headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            // .NET writes name=file, browsers and curl name="file".
            if (headerEnd < 0 || !Regex.IsMatch(part[..headerEnd], "[; ]name=\"?file\"?(;|\r|$)", RegexOptions.IgnoreCase))
                continue;
            var content = part[(headerEnd + 4)..];
            if (content.EndsWith("\r\n", StringComparison.Ordinal))
                content = content[..^2];
            return Encoding.Latin1.GetBytes(content);
        }
        return null;
    }

    private static string ReadBody(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
