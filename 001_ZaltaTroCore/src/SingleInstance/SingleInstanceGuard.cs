namespace ZaltaTro.Core.SingleInstance;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

/// <summary>
/// Stops a second copy of the app process from starting while one copy is already running.
/// Uses a named <see cref="Mutex"/> to decide who owns the process, and a named auto-reset
/// <see cref="EventWaitHandle"/> so a later launch can hand its request to the instance that got
/// there first instead of starting a second copy. The names are in the Local\ namespace, so they
/// are scoped to the current session.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private Mutex? _mutex;
    private bool _owned;
    private bool _disposed;

    /// <summary>The identity that defines "one instance".</summary>
    public string Key { get; }

    /// <summary>The mutex name derived from the key.</summary>
    public string MutexName { get; }

    /// <summary>The named event a later launch signals to ask this instance to handle a request.</summary>
    public string ActivationEventName { get; }

    /// <summary>
    /// Any non-blank key is accepted; its UTF-8 bytes are hashed, so length and characters do not
    /// limit the kernel object names.
    /// </summary>
    public SingleInstanceGuard(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Single-instance key must not be blank.", nameof(key));
        }

        Key = key;
        MutexName = BuildName(key, "mutex");
        ActivationEventName = BuildName(key, "activate");
    }

    /// <summary>
    /// The guard for one application and scope: the same app id with a different scope is a
    /// different instance.
    /// </summary>
    public static SingleInstanceGuard ForApplication(string applicationId, string scope)
        => new(applicationId + "|" + scope);

    /// <summary>
    /// Tries to claim ownership of this instance without blocking. Returns <c>true</c> when this
    /// process now owns the instance (first one, or the previous owner exited without releasing),
    /// and <c>false</c> when another live process already owns it.
    /// </summary>
    public bool TryAcquire()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Mutex ownership is recursive; returning early avoids a second WaitOne that would need a
        // matching second ReleaseMutex.
        if (_owned)
        {
            return true;
        }

        // Created once and reused, so a repeat call after a failed claim retries the same handle
        // instead of opening a new one.
        _mutex ??= new Mutex(initiallyOwned: false, name: MutexName);

        try
        {
            // A zero timeout makes this a non-blocking probe: it returns false at once when
            // another live process holds the mutex.
            _owned = _mutex.WaitOne(TimeSpan.Zero, exitContext: false);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner died without releasing; the mutex is now ours.
            _owned = true;
        }

        return _owned;
    }

    /// <summary>
    /// Whether this process successfully claimed the instance.
    /// </summary>
    public bool IsOwner => _owned;

    /// <summary>
    /// Asks the instance that owns this guard to handle a startup request, by signalling its
    /// named event. Returns <c>false</c> when there is nothing to signal or the event cannot be
    /// opened.
    /// </summary>
    public bool SignalFirstInstance()
    {
        try
        {
            // Nothing exists to open while no owner has called CreateActivationListener, so a
            // later launch sees false rather than an exception.
            if (!EventWaitHandle.TryOpenExisting(ActivationEventName, out var activation))
            {
                return false;
            }

            using (activation)
            {
                // On an auto-reset event one Set wakes one waiting listener, and extra Sets before
                // a wait collapse into a single signal.
                return activation.Set();
            }
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or WaitHandleCannotBeOpenedException
            or PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Creates this instance's auto-reset activation event and returns it. Only the owner may
    /// listen.
    /// </summary>
    public EventWaitHandle CreateActivationListener()
    {
        // Refusing non-owners keeps a losing launch from creating the event and taking signals
        // meant for the owner.
        if (!_owned)
        {
            throw new InvalidOperationException(
                "Only the instance that owns the guard may listen for activation requests.");
        }

        return new EventWaitHandle(
            initialState: false,
            mode: EventResetMode.AutoReset,
            name: ActivationEventName);
    }

    /// <summary>
    /// Blocks until a later launch signals the guard's event, or the timeout elapses — one wait
    /// on a handle returned by <see cref="CreateActivationListener"/>. Returns <c>false</c> on
    /// timeout.
    /// </summary>
    public static bool WaitForActivationRequest(EventWaitHandle listener, TimeSpan timeout)
        => listener.WaitOne(timeout);

    private static string BuildName(string key, string suffix)
    {
        // Uses the first 16 bytes of the SHA-256 digest, written as 32 lowercase hex characters,
        // so the name has a fixed length and depends only on the key.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 0, 16).ToLowerInvariant();
        return "Local\\ZaltaTro." + suffix + "." + digest;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_mutex is null)
        {
            return;
        }

        // ReleaseMutex must run on the thread that acquired the mutex; from another thread it
        // throws, which is swallowed below.
        if (_owned)
        {
            try
            {
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // The calling thread does not own the mutex.
            }

            _owned = false;
        }

        _mutex.Dispose();
        _mutex = null;
    }
}
