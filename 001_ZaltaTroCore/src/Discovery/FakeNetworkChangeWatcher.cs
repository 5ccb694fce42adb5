/*
 * Raises NetworkChanged only when RaiseNetworkChanged is called, with empty event args.
 */
namespace ZaltaTro.Core.Discovery;

public sealed class FakeNetworkChangeWatcher : INetworkChangeWatcher
{
    public event EventHandler? NetworkChanged;

    public void RaiseNetworkChanged()
    {
        NetworkChanged?.Invoke(this, EventArgs.Empty);
    }
}
