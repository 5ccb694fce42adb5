/*
 * Reports connectivity three ways: as an online/offline change event, as a yes/no check, or as a
 * fuller ConnectivityState query.
 */
namespace ZaltaTro.Core.Sync;

public interface IConnectivityMonitor
{
    event EventHandler<bool>? OnlineStatusChanged;
    Task<bool> CheckOnlineAsync();
    Task<ConnectivityState> CheckStateAsync();
}
