namespace ZaltaTro.Core.Async;

/// <summary>
/// A lazily-materialized task that drops its cached instance once that
/// instance is settled as faulted or cancelled, so the next caller builds a
/// fresh one. This is the recipe for one-shot async initializers like the
/// model-pack bootstrap: without it a transient failure caches the faulted
/// task forever, and every later caller gets the same fault.
/// </summary>
public sealed class RetryableLazyTask<T>
{
    private readonly Func<Task<T>> _factory;
    private Task<T>? _task;
    private readonly object _gate = new();

    public RetryableLazyTask(Func<Task<T>> factory) => _factory = factory;

    public Task<T> GetAsync()
    {
        Task<T> task;
        lock (_gate)
        {
            var existing = _task;
            // A task that is still running or has succeeded is kept, so concurrent callers share
            // one attempt and success is cached for good.
            if (existing is { IsCompleted: true } && (existing.IsFaulted || existing.IsCanceled))
            {
                _task = null; // settled as failed: forget it so the next call retries
            }
            // The factory runs inside the lock, so a factory that blocks before returning its task
            // holds up every caller.
            task = _task ??= _factory();
        }
        return task;
    }
}
