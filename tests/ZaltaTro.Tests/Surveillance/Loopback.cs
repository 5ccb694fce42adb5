/*
 * Test fixtures built on the system ffmpeg. TestFfmpeg locates and runs ffmpeg to make clips and
 * JPEG frames and to decode frames to BGR24 pixels. LoopbackRtspCamera uses it to publish a live
 * test pattern as an RTSP camera on loopback: it starts ffmpeg sending RTP over UDP, waits for the
 * SDP, then runs two background loops. One loop accepts TCP clients and answers their RTSP
 * requests; the other copies each received RTP packet into every connection that has issued PLAY.
 * The player list is shared by both loops under a lock on the list, and each stream is locked
 * while written so that replies and media frames never mix.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Surveillance;

/// <summary>Debian's ffmpeg, as the program finds and runs it.</summary>
internal static class TestFfmpeg
{
    public const string Binary = "/usr/bin/ffmpeg";

    /// <summary>
    /// The program's locator, its bundled folder holding <c>ffmpeg.exe</c> (the Windows name it
    /// probes for) as a link to the system ffmpeg; no download is ever needed.
    /// </summary>
    public static FfmpegLocator Locator(TempDir dir)
    {
        var bundled = Directory.CreateDirectory(dir["bundled"]).FullName;
        var exe = System.IO.Path.Combine(bundled, "ffmpeg.exe");
        // The link is created only when absent, so a second call with the same directory reuses
        // it.
        if (!File.Exists(exe)) File.CreateSymbolicLink(exe, Binary);
        // runDownload is null, so no download can be started. The bundled folder is passed as an
        // extra directory to search.
        return new FfmpegLocator(dir["download"], runDownload: null, extraDirectories: new[] { bundled });
    }

    /// <summary>Writes an H.264 test-pattern clip of the given length (a moving picture with real content).</summary>
    public static string MakeClip(string path, double seconds, string source = "testsrc=size=160x120:rate=10")
    {
        // Invariant culture writes a duration as 1.5, not 1,5, under decimal-comma locales. -g 5
        // puts a keyframe every 5 frames, that is every half second at rate=10.
        Run($"-f lavfi -i {source} -t {seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)} -c:v libx264 -g 5 -pix_fmt yuv420p -y \"{path}\"");
        return path;
    }

    /// <summary>One JPEG frame of the given lavfi source.</summary>
    public static byte[] MakeJpeg(string source)
    {
        using var dir = new TempDir();
        var path = dir["frame.jpg"];
        Run($"-f lavfi -i {source} -frames:v 1 -y \"{path}\"");
        return File.ReadAllBytes(path);
    }

    /// <summary>The decode delegate the view hands the frame service, done by ffmpeg instead of WPF: JPEG to BGR24 pixels.</summary>
    public static DecodedFrame? Decode(byte[] jpeg)
    {
        // ffmpeg reads the JPEG from a temp file, which the finally block deletes on every path.
        var input = System.IO.Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(input, jpeg);
            var probe = Start($"-i \"{input}\" -f rawvideo -pix_fmt bgr24 pipe:1", redirectOutput: true);
            using var pixels = new MemoryStream();
            // stdout carries only raw bgr24 pixels. Width and height are not in it and are taken
            // from the stream description ffmpeg prints to stderr.
            probe.StandardOutput.BaseStream.CopyTo(pixels);
            var err = probe.StandardError.ReadToEnd();
            probe.WaitForExit();
            // A failed run or empty output yields null, as from a decoder that cannot read the
            // frame.
            if (probe.ExitCode != 0 || pixels.Length == 0) return null;
            // Matches the first WxH after "Stream #0:0", so "..., 160x120" gives width 160 and
            // height 120. The 3 is bytes per pixel for bgr24, so such a frame holds 160*120*3 =
            // 57600 bytes.
            var size = System.Text.RegularExpressions.Regex.Match(err, @"Stream #0:0.*?, (\d+)x(\d+)");
            return new DecodedFrame(pixels.ToArray(), int.Parse(size.Groups[1].Value), int.Parse(size.Groups[2].Value), 3);
        }
        finally { File.Delete(input); }
    }

    /// <summary>
    /// Every run gets -hide_banner and -nostdin, so stderr has no banner and ffmpeg never waits on
    /// the console. stderr is always redirected, so each caller reads or drains it.
    /// </summary>
    public static Process Start(string arguments, bool redirectOutput = false) =>
        Process.Start(new ProcessStartInfo(Binary, "-hide_banner -nostdin " + arguments)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = redirectOutput,
            UseShellExecute = false,
        })!;

    private static void Run(string arguments)
    {
        // -loglevel error limits stderr to errors, which become the exception text on a non-zero
        // exit.
        using var process = Start("-loglevel error " + arguments);
        var err = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException("ffmpeg: " + err);
    }
}

/// <summary>
/// A camera's RTSP stream on 127.0.0.1: ffmpeg encodes a live test pattern to RTP over UDP on
/// loopback (noisy, about 60 kB/s, so a recorder's file fills fast); each RTSP client that logs in (Basic) and PLAYs gets those packets interleaved on its
/// TCP connection (RTP/AVP/TCP, the transport the recorder asks for).
/// </summary>
internal sealed class LoopbackRtspCamera : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick free ports. The listener's port goes into Url and the UDP ports into
    /// the encoder's RTP target.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly UdpClient _rtp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly UdpClient _rtcp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly Process _encoder;
    /// <summary>
    /// Holds the connections that have sent PLAY. ServeAsync adds and removes them and ForwardAsync
    /// reads them, always under a lock on this list.
    /// </summary>
    private readonly List<Stream> _players = new();
    private readonly string _sdp;
    private readonly string _authorization;
    private readonly TempDir _dir = new();

    public LoopbackRtspCamera(string username, string password)
    {
        // This is the exact header a client must send; ServeAsync compares it as one whole string.
        _authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
        var sdpPath = _dir["stream.sdp"];
        var rtpPort = ((IPEndPoint)_rtp.Client.LocalEndPoint!).Port;
        var rtcpPort = ((IPEndPoint)_rtcp.Client.LocalEndPoint!).Port;
        // -re paces encoding at real time, and the noise filter makes every frame differ.
        // pkt_size=1200 keeps each packet well below the 65535 that the two-byte interleaved
        // length can express.
        _encoder = TestFfmpeg.Start(
            "-loglevel error -re -f lavfi -i testsrc=size=320x240:rate=10,noise=alls=30:allf=t -c:v libx264 -preset ultrafast " +
            $"-tune zerolatency -b:v 500k -g 10 -pix_fmt yuv420p -f rtp -sdp_file \"{sdpPath}\" \"rtp://127.0.0.1:{rtpPort}?rtcpport={rtcpPort}&pkt_size=1200\"");
        // Start redirects stderr, so it is drained here by a discarding asynchronous reader; a
        // full pipe could otherwise block the encoder.
        _encoder.ErrorDataReceived += (_, _) => { };
        _encoder.BeginErrorReadLine();
        var watch = Stopwatch.StartNew();
        // Polls every 50 ms, up to 10 s, for a non-empty SDP file, then waits 100 ms more before
        // reading it. A file that has just become non-empty may not yet be complete.
        while (!File.Exists(sdpPath) || new FileInfo(sdpPath).Length == 0)
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(10)) throw new InvalidOperationException("ffmpeg wrote no SDP.");
            Thread.Sleep(50);
        }
        Thread.Sleep(100);
        _sdp = File.ReadAllText(sdpPath);
        _listener.Start();
        Url = $"rtsp://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/live";
        // Both loops run until their socket is disposed, which Dispose does.
        _ = Task.Run(ForwardAsync);
        _ = Task.Run(AcceptAsync);
    }

    /// <summary>The stream's address, without credentials.</summary>
    public string Url { get; }

    /// <summary>
    /// Counts DESCRIBE requests that passed the credential check. It is a field so that Interlocked
    /// can update it by reference.
    /// </summary>
    public int Logins;

    public void Dispose()
    {
        // Kills the whole process tree, ignoring the exception thrown for a process that has
        // already exited.
        try { _encoder.Kill(true); } catch (InvalidOperationException) { }
        _encoder.Dispose();
        _listener.Stop();
        _rtp.Dispose();
        _rtcp.Dispose();
        lock (_players) _players.ForEach(p => p.Dispose());
        _dir.Dispose();
    }

    private async Task ForwardAsync()
    {
        while (true)
        {
            UdpReceiveResult packet;
            try { packet = await _rtp.ReceiveAsync(); }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException) { return; }
            // RTSP interleaved framing is '$', a channel byte, then a big-endian length. The
            // channel byte is left at 0, the RTP channel of interleaved=0-1, and a 1200-byte
            // packet gives 0x04 0xB0.
            var frame = new byte[4 + packet.Buffer.Length];
            frame[0] = (byte)'$';
            frame[2] = (byte)(packet.Buffer.Length >> 8);
            frame[3] = (byte)packet.Buffer.Length;
            packet.Buffer.CopyTo(frame, 4);
            Stream[] players;
            // Takes a snapshot so the writes happen outside the list lock while ServeAsync adds or
            // removes players.
            lock (_players) players = _players.ToArray();
            foreach (var player in players)
            {
                // Locking the stream serialises these writes with ServeAsync's replies. A player
                // whose connection fails is dropped from the list.
                try { lock (player) player.Write(frame); }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException) { lock (_players) _players.Remove(player); }
            }
        }
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException or InvalidOperationException) { return; }
            // Each connection gets its own task, so one slow client does not hold up accepting
            // others.
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        // Disposing the client closes the connection however serving ends.
        using var _ = client;
        var stream = client.GetStream();
        try
        {
            // Reads requests until the client closes (null); blank lines between requests are
            // ignored.
            while (await ReadLineAsync(stream) is { } requestLine)
            {
                if (requestLine.Length == 0) continue;
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                while (await ReadLineAsync(stream) is { Length: > 0 } line)
                {
                    var colon = line.IndexOf(':');
                    // Header names match case-insensitively, and a line without a colon or with an
                    // empty name is skipped.
                    if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
                }
                var method = requestLine.Split(' ')[0];
                // Echoes CSeq so the client can pair each reply with its request; a missing CSeq
                // gives an empty value.
                var reply = new StringBuilder($"CSeq: {headers.GetValueOrDefault("CSeq")}\r\n");
                var status = "200 OK";
                var body = string.Empty;
                // OPTIONS is answered without credentials. Any other method without the exact
                // Basic header gets 401 with a Basic challenge and changes nothing.
                if (method != "OPTIONS" && headers.GetValueOrDefault("Authorization") != _authorization)
                {
                    status = "401 Unauthorized";
                    reply.Append("WWW-Authenticate: Basic realm=\"camera\"\r\n");
                }
                else if (method == "OPTIONS")
                    reply.Append("Public: OPTIONS, DESCRIBE, SETUP, PLAY, TEARDOWN, GET_PARAMETER\r\n");
                else if (method == "DESCRIBE")
                {
                    Interlocked.Increment(ref Logins);
                    body = _sdp;
                    // Content-Base ends in "/" so that SDP control attributes resolve below the
                    // stream URL. Content-Length counts the ASCII bytes of the SDP.
                    reply.Append($"Content-Base: {Url}/\r\nContent-Type: application/sdp\r\nContent-Length: {Encoding.ASCII.GetByteCount(body)}\r\n");
                }
                else if (method == "SETUP")
                    reply.Append("Transport: RTP/AVP/TCP;unicast;interleaved=0-1\r\nSession: 5151\r\n");
                else
                    reply.Append("Session: 5151\r\n");
                var bytes = Encoding.ASCII.GetBytes($"RTSP/1.0 {status}\r\n{reply}\r\n{body}");
                lock (stream) stream.Write(bytes);
                // The stream becomes a player only after the PLAY reply is written, so that reply
                // comes before the first media frame.
                if (method == "PLAY")
                    lock (_players) _players.Add(stream);
                // TEARDOWN ends the connection, and the finally block then removes it from the
                // players.
                if (method == "TEARDOWN") return;
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        finally { lock (_players) _players.Remove(stream); }
    }

    /// <summary>
    /// One request or header line; the client's interleaved RTCP reports ('$', channel, length,
    /// packet) that arrive between requests are skipped. Null when the client has gone.
    /// </summary>
    private static async Task<string?> ReadLineAsync(Stream stream)
    {
        // Reads one byte at a time so that nothing past the line is taken from the stream.
        var line = new StringBuilder();
        var one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one) == 0) return null;
            // A '$' marks a frame only at the start of a line; elsewhere it is ordinary text.
            if (one[0] == (byte)'$' && line.Length == 0)
            {
                var header = new byte[3];
                await stream.ReadExactlyAsync(header);
                // The header is the channel byte followed by a big-endian length, so 0x00 0x1C
                // skips 28 payload bytes.
                await stream.ReadExactlyAsync(new byte[(header[1] << 8) | header[2]]);
                continue;
            }
            // A line ends at LF and a trailing CR is trimmed, so both CRLF and bare LF work.
            if (one[0] == (byte)'\n') return line.ToString().TrimEnd('\r');
            line.Append((char)one[0]);
        }
    }
}
