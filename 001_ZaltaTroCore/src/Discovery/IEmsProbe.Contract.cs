/*
 * Declares a cancellable scan of one port with a timeout, yielding a list of strings.
 */
namespace ZaltaTro.Core.Discovery;

public partial interface IEmsProbe
{
    Task<IReadOnlyList<string>> ScanAsync(int port, int timeoutMs, CancellationToken cancellationToken = default);
}
