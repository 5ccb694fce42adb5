/*
 * Holds the EMS result record and a default probe that checks cancellation once, then hands port
 * and timeout to FenvorixEmsDiscovery.ScanAsync without the token.
 */
namespace ZaltaTro.Core.Discovery;

public record EmsDiscoveredDevice(string Host, int Port);

public partial interface IEmsProbe
{
}

public sealed class DefaultEmsProbe : IEmsProbe
{
    public async Task<IReadOnlyList<string>> ScanAsync(int port, int timeoutMs, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return await FenvorixEmsDiscovery.ScanAsync(port, timeoutMs);
    }
}
