namespace ZaltaTro.Core.Preferences;

/// <summary>
/// Holds a single subscription on <see cref="ServerEndpoint.BaseUrlChanged"/>
/// for the lifetime of the publisher. When that event fires, the
/// publisher pushes the new value through
/// <see cref="IMachineServerConfigStore.TryWrite"/>. Disposing detaches.
///
/// Construct once at app start (the GUI root), call
/// <see cref="Attach"/>, and <see cref="Dispose"/> on shutdown. The
/// last write attempt failure is exposed via
/// <see cref="LastError"/> for the status panel to surface — a silent
/// failure means the helper (<c>spy</c> -launch) keeps running
/// against the stale URL with no indication why.
/// </summary>
public sealed class MachineServerConfigPublisher : IDisposable
{
    private readonly IMachineServerConfigStore _store;
    private readonly Action<string> _handler;
    private bool _attached;

    private MachineServerConfigPublisher(IMachineServerConfigStore store)
    {
        _store = store;
        // The handler is kept in a field so Dispose removes the exact delegate it added. A new
        // lambda built at removal time would not match, and the subscription would stay.
        _handler = url => Publish(url);
    }

    /// <summary>
    /// Last error from a write attempt (the <see cref="Attach"/> seed or
    /// a <see cref="ServerEndpoint.BaseUrlChanged"/>-driven write).
    /// Null when the most recent write succeeded.
    /// </summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Path the live store writes to — surfaced for the status
    /// panel's *"helper config published to <path>"* diag line.
    /// </summary>
    public string FilePath => _store.FilePath;

    /// <summary>
    /// Subscribe to <see cref="ServerEndpoint.BaseUrlChanged"/>, then
    /// publish the current value synchronously. This keeps a normal GUI
    /// start from waiting on the first UI-only BaseUrlChanged edge before
    /// helpers can read the controller URL.
    /// </summary>
    public static MachineServerConfigPublisher Attach(IMachineServerConfigStore store)
    {
        var pub = new MachineServerConfigPublisher(store);
        // Subscribe before the seed publish. A change that fires in between is still written, and
        // the seed then writes the current value, which is the same one.
        ServerEndpoint.BaseUrlChanged += pub._handler;
        pub._attached = true;
        pub.Publish(ServerEndpoint.BaseUrl);
        return pub;
    }

    /// <summary>
    /// Try to write the new value to the store. Returns true on
    /// success; <paramref name="baseUrl"/> should be an absolute
    /// http(s) URL; other values are still published, but helpers
    /// that need one fail at their own startup boundary.
    /// </summary>
    public bool Publish(string baseUrl)
    {
        if (_store.TryWrite(baseUrl, out var error))
        {
            LastError = null;
            return true;
        }
        // Every attempt overwrites LastError, so a later successful write clears an earlier
        // failure.
        LastError = error;
        return false;
    }

    public void Dispose()
    {
        // A second Dispose is a no-op, and so is a Dispose that follows a failed Attach.
        if (!_attached) return;
        ServerEndpoint.BaseUrlChanged -= _handler;
        _attached = false;
    }
}
