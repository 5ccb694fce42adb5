using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace ZaltaTro.Tests.Fleet;

/// <summary>
/// A device on 127.0.0.1 for the tests: a small HTTP/1.1 server (one request per connection)
/// answering from a function of the request. With a WebSocket handler, an upgrade request is
/// handed over as a server-side WebSocket.
/// </summary>
public sealed class LoopbackHttp : IDisposable
{
    public sealed record Request(string Method, string Target, string Host, IReadOnlyDictionary<string, string> Headers, string Body);

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Func<Request, (int Status, string Body)> _answer;
    private readonly Func<WebSocket, Request, Task>? _webSocket;
    private readonly CancellationTokenSource _stop = new();

    public LoopbackHttp(Func<Request, (int Status, string Body)> answer, Func<WebSocket, Request, Task>? webSocket = null)
    {
        _answer = answer;
        _webSocket = webSocket;
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    public int Port { get; }

    /// <summary>"127.0.0.1:port", the form the device clients take for an IP.</summary>
    public string Address => $"127.0.0.1:{Port}";

    public ConcurrentQueue<Request> Requests { get; } = new();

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
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                if (await stream.ReadAsync(one) == 0) return;
                head.Append((char)one[0]);
            }
            var lines = head.ToString().Split("\r\n");
            var start = lines[0].Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines.Skip(1))
            {
                var colon = line.IndexOf(':');
                if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
            var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
            await stream.ReadExactlyAsync(body);
            var request = new Request(start[0], start[1], headers.GetValueOrDefault("Host") ?? "", headers, Encoding.UTF8.GetString(body));
            Requests.Enqueue(request);

            if (_webSocket is not null && headers.TryGetValue("Sec-WebSocket-Key", out var key))
            {
                var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
                using var socket = WebSocket.CreateFromStream(stream, isServer: true, subProtocol: null, keepAliveInterval: Timeout.InfiniteTimeSpan);
                await _webSocket(socket, request);
                return;
            }

            var (status, text) = _answer(request);
            var payload = Encoding.UTF8.GetBytes(text);
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status} Answer\r\nContent-Type: application/json\r\nContent-Length: {payload.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(payload);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or WebSocketException or OperationCanceledException)
        {
            // The peer went away; nothing to answer.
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
