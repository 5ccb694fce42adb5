using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ZaltaTro.Tests.Support;

/// <summary>A folder under the temp directory, removed with everything in it.</summary>
public sealed class TempDir : IDisposable
{
    public TempDir(string prefix = "zt-test-") => Path = Directory.CreateTempSubdirectory(prefix).FullName;

    public string Path { get; }

    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

public static class Net
{
    /// <summary>
    /// A loopback TCP port nothing listens on: for an address that must refuse, or for an
    /// outside program that takes its port as an argument. A server of the tests' own binds
    /// port 0 instead (<see cref="LoopbackHttp"/>).
    /// </summary>
    public static int FreeTcpPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Polls <paramref name="condition"/> until it holds or the time is up.</summary>
    public static async Task<bool> WaitUntilAsync(Func<bool> condition, TimeSpan timeout)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > timeout) return false;
            await Task.Delay(100);
        }
        return true;
    }
}
