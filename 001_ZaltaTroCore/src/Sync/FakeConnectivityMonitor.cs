/*
 * Holds one ConnectivityState that tests set directly or through a boolean view, and returns it
 * from both check methods. OnlineStatusChanged fires only when RaiseOnlineStatusChanged is called,
 * never when the state is set.
 */
namespace ZaltaTro.Core.Sync;

/// <summary>Test double for controlled online/offline transitions.</summary>
public sealed class FakeConnectivityMonitor : IConnectivityMonitor
{
    private ConnectivityState _state;

    /// <summary>Convenience: true => Online, false => Unreachable.</summary>
    public bool CheckOnlineResult
    {
        get => _state == ConnectivityState.Online;
        // Both properties share _state, so setting false and then reading CheckStateResult gives
        // Unreachable.
        set => _state = value ? ConnectivityState.Online : ConnectivityState.Unreachable;
    }

    public ConnectivityState CheckStateResult
    {
        get => _state;
        set => _state = value;
    }

    public event EventHandler<bool>? OnlineStatusChanged;

    public Task<bool> CheckOnlineAsync() => Task.FromResult(CheckOnlineResult);

    public Task<ConnectivityState> CheckStateAsync() => Task.FromResult(_state);

    public void RaiseOnlineStatusChanged(bool isOnline)
    {
        OnlineStatusChanged?.Invoke(this, isOnline);
    }
}
