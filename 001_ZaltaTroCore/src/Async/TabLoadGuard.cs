namespace ZaltaTro.Core.Async;

/// <summary>
/// Tab-load guard. Each (re)load of a panel that issues awaited server work
/// must pass its result through this: calling <see cref="BeginLoad"/> cancels
/// any still-in-flight load and issues a fresh token. A load that came back
/// carrying an older token is then recognisable as stale and must be dropped,
/// so a slow request that completes after the user has already moved on can
/// never overwrite the rows of the newer, currently-shown load.
///
/// This is UI state, not Client policy - it lives here so the stale-result
/// contract is shared by every panel rather than re-invented per view.
/// </summary>
public sealed class TabLoadGuard
{
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Starts a new load: cancels whatever the previous load still holds,
    /// then returns the token for this load. Any token returned by an
    /// earlier <see cref="BeginLoad"/> is done for the moment this is
    /// called again.
    /// </summary>
    public CancellationToken BeginLoad()
    {
        // Cancelling the old source is what marks earlier tokens as stale; loads must check their
        // token before writing rows.
        _cts?.Cancel();
        // The previous source is replaced without being disposed.
        _cts = new CancellationTokenSource();
        return _cts.Token;
    }
}
