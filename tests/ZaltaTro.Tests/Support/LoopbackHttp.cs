using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace ZaltaTro.Tests.Support;

/// <summary>One HTTP answer of a loopback device; <paramref name="Bytes"/>, when given, is sent instead of <paramref name="Body"/>.</summary>
public sealed record Reply(int Status, string Body, string ContentType = "application/xml", Dictionary<string, string>? Headers = null, byte[]? Bytes = null)
{
    /// <summary>A (status, body) answer, sent as JSON.</summary>
    public static implicit operator Reply((int Status, string Body) answer) => new(answer.Status, answer.Body, "application/json");
}

/// <summary>
/// A device's HTTP side on 127.0.0.1 for the tests (CGI, SOAP, a gateway, a file server, the
/// events socket): a small HTTP/1.1 server on a port the OS gives it (one request per
/// connection), every request recorded and answered by the test's function. With a WebSocket
/// handler, an upgrade request is handed over as a server-side WebSocket.
/// </summary>
public sealed class LoopbackHttp : IDisposable
{
    /// <summary>A request as received: the request line, its headers and its body.</summary>
    public sealed class Request(string method, string target, string host, NameValueCollection headers, string body)
    {
        public string Method { get; } = method;
        public string HttpMethod => Method;
        /// <summary>The request target as sent (path and query).</summary>
        public string Target { get; } = target;
        public string RawUrl => Target;
        public string PathAndQuery => Target;
        public string Host { get; } = host;
        /// <summary>Header values by name, any case; null when absent.</summary>
        public NameValueCollection Headers { get; } = headers;
        public string Body { get; } = body;
        public string? Authorization => Headers["Authorization"];
        public string? ContentType => Headers["Content-Type"];
        public Uri Url => new("http://" + Host + Target);
        public NameValueCollection QueryString => System.Web.HttpUtility.ParseQueryString(Url.Query);
    }

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Func<Request, string, Reply> _answer;
    private readonly Func<WebSocket, Request, Task>? _webSocket;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Request> _requests = new();

    public LoopbackHttp(Func<Request, string, Reply> answer, Func<WebSocket, Request, Task>? webSocket = null)
    {
        _answer = answer;
        _webSocket = webSocket;
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    /// <summary>Answers from a function of the request alone, as JSON.</summary>
    public LoopbackHttp(Func<Request, (int Status, string Body)> answer, Func<WebSocket, Request, Task>? webSocket = null)
        : this((request, _) => answer(request), webSocket)
    {
    }

    public int Port { get; }

    /// <summary>"127.0.0.1:port", the form the device clients take for an IP.</summary>
    public string Address => $"127.0.0.1:{Port}";

    /// <summary>Every request received so far, in order.</summary>
    public IReadOnlyList<Request> Requests
    {
        get { lock (_requests) return _requests.ToList(); }
    }

    /// <summary>
    /// An HttpClient that reaches this server whatever host a URL names (the host stays in the
    /// Host header), for probes that build http://{ip}/... on port 80.
    /// </summary>
    public HttpClient RoutedClient() => new(new SocketsHttpHandler
    {
        ConnectCallback = async (_, ct) =>
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            await socket.ConnectAsync(IPAddress.Loopback, Port, ct);
            return new NetworkStream(socket, ownsSocket: true);
        },
    }) { Timeout = TimeSpan.FromSeconds(5) };

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception)
            {
                return;
            }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var head = await ReadHeadAsync(stream);
            if (head is null) return;
            var lines = head.Split("\r\n");
            var start = lines[0].Split(' ');
            var headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines.Skip(1))
            {
                var colon = line.IndexOf(':');
                if (colon > 0) headers.Add(line[..colon].Trim(), line[(colon + 1)..].Trim());
            }
            var body = headers["Transfer-Encoding"]?.Contains("chunked", StringComparison.OrdinalIgnoreCase) == true
                ? await ReadChunkedAsync(stream)
                : await ReadExactlyAsync(stream, int.TryParse(headers["Content-Length"], out var length) ? length : 0);
            var request = new Request(start[0], start[1], headers["Host"] ?? Address, headers, Encoding.UTF8.GetString(body));
            lock (_requests) _requests.Add(request);

            if (_webSocket is not null && headers["Sec-WebSocket-Key"] is { } key)
            {
                var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
                using var socket = WebSocket.CreateFromStream(stream, isServer: true, subProtocol: null, keepAliveInterval: Timeout.InfiniteTimeSpan);
                await _webSocket(socket, request);
                return;
            }

            var reply = _answer(request, request.Body);
            var payload = reply.Bytes ?? Encoding.UTF8.GetBytes(reply.Body);
            var response = new StringBuilder($"HTTP/1.1 {reply.Status} Answer\r\nContent-Type: {reply.ContentType}\r\nContent-Length: {payload.Length}\r\nConnection: close\r\n");
            foreach (var (name, value) in reply.Headers ?? new())
                response.Append($"{name}: {value}\r\n");
            await stream.WriteAsync(Encoding.UTF8.GetBytes(response.Append("\r\n").ToString()));
            if (request.Method != "HEAD") await stream.WriteAsync(payload);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or WebSocketException or OperationCanceledException)
        {
            // The peer went away; nothing to answer.
        }
    }

    /// <summary>The request line and headers, up to the blank line; null when the peer closes first.</summary>
    private static async Task<string?> ReadHeadAsync(Stream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (await stream.ReadAsync(one) == 0) return null;
            head.Append((char)one[0]);
        }
        return head.ToString(0, head.Length - 4);
    }

    private static async Task<byte[]> ReadExactlyAsync(Stream stream, int count)
    {
        var bytes = new byte[count];
        await stream.ReadExactlyAsync(bytes);
        return bytes;
    }

    private static async Task<byte[]> ReadChunkedAsync(Stream stream)
    {
        using var body = new MemoryStream();
        while (true)
        {
            var line = new StringBuilder();
            var one = new byte[1];
            while (!line.ToString().EndsWith("\r\n", StringComparison.Ordinal))
            {
                if (await stream.ReadAsync(one) == 0) throw new IOException("chunked body cut short");
                line.Append((char)one[0]);
            }
            var size = Convert.ToInt32(line.ToString().Split(';')[0].Trim(), 16);
            var chunk = await ReadExactlyAsync(stream, size + 2);
            if (size == 0) return body.ToArray();
            body.Write(chunk, 0, size);
        }
    }
}

/// <summary>
/// A UDP responder on 127.0.0.1: every datagram received is recorded and answered with the
/// datagrams the function returns for it, sent back to the sender.
/// </summary>
public sealed class LoopbackUdp : IDisposable
{
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly CancellationTokenSource _stop = new();

    public LoopbackUdp(Func<byte[], IEnumerable<byte[]>> answer)
    {
        Endpoint = (IPEndPoint)_udp.Client.LocalEndPoint!;
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    var received = await _udp.ReceiveAsync(_stop.Token);
                    Received.Enqueue(received.Buffer);
                    foreach (var reply in answer(received.Buffer))
                    {
                        await _udp.SendAsync(reply, received.RemoteEndPoint);
                    }
                }
                catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException)
                {
                    if (_stop.IsCancellationRequested) return;
                }
            }
        });
    }

    public IPEndPoint Endpoint { get; }

    public ConcurrentQueue<byte[]> Received { get; } = new();

    public void Dispose()
    {
        _stop.Cancel();
        _udp.Dispose();
    }
}
