/*
 * Declares a NetworkChanged event carrying nothing beyond plain EventArgs.
 */
namespace ZaltaTro.Core.Discovery;

public interface INetworkChangeWatcher
{
    event EventHandler? NetworkChanged;
}
