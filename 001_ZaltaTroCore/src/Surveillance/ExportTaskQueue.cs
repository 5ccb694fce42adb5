namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Runs export tasks with a hard concurrency cap (<see cref="MaxConcurrentExports"/>), so no
/// more than that many exports are in flight at once. Exports beyond the cap wait in a FIFO
/// queue, and <see cref="StateChanged"/> signals every change in running/queued counts.
/// </summary>
public sealed class ExportTaskQueue
{
    /// <summary>
    /// Process-wide shared instance, so every enqueue path shares one cap.
    /// </summary>
    public static ExportTaskQueue Shared { get; } = new();

    /// <summary>
    /// Hard cap on concurrently running exports.
    /// </summary>
    public const int MaxConcurrentExports = 3;

    private readonly object _gate = new();
    private readonly Queue<Func<Task>> _pending = new();
    private int _runningCount;

    public ExportTaskQueue()
    {
    }

    public int RunningCount { get { lock (_gate) return _runningCount; } }
    public int QueuedCount { get { lock (_gate) return _pending.Count; } }

    /// <summary>
    /// Raised (from whichever thread triggers it, unmarshalled) every time a
    /// running or queued slot is claimed/released.
    /// </summary>
    public event EventHandler? StateChanged;

    /// <summary>
    /// Enqueues an export — <paramref name="startExport"/> runs as soon as a concurrency slot is
    /// available (immediately, when fewer than <see cref="MaxConcurrentExports"/> exports are
    /// running already). The returned task completes/faults with <paramref name="startExport"/>
    /// itself.
    /// </summary>
    public Task<T> EnqueueAsync<T>(Func<Task<T>> startExport)
    {
        ArgumentNullException.ThrowIfNull(startExport);
        // Continuations run asynchronously, so that setting the result inside the slot handoff
        // does not run the caller's code inline on that path.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        bool startNow;
        lock (_gate)
        {
            // The check and the claim happen under one lock, so concurrent enqueues can never push
            // past the cap.
            startNow = _runningCount < MaxConcurrentExports;
            if (startNow) _runningCount++;
            else _pending.Enqueue(() => RunAndCompleteAsync(startExport, completion));
        }
        // The event is raised outside the lock, so handlers that read the counts cannot deadlock.
        RaiseStateChanged();
        if (startNow)
            _ = RunAndCompleteAsync(startExport, completion);

        return completion.Task;
    }

    private async Task RunAndCompleteAsync<T>(Func<Task<T>> startExport, TaskCompletionSource<T> completion)
    {
        try
        {
            var result = await startExport().ConfigureAwait(false);
            completion.TrySetResult(result);
        }
        catch (Exception ex)
        {
            // Exceptions are passed to the caller's task rather than thrown here, so the finally
            // block always releases or hands over the slot.
            completion.TrySetException(ex);
        }
        finally
        {
            // Hands this job's slot to the next queued job, or releases it when none is waiting.
            DecrementAndMaybeStart();
        }
    }

    private void DecrementAndMaybeStart()
    {
        Func<Task>? next = null;
        lock (_gate)
        {
            // When a job is waiting, the slot passes straight to it and _runningCount stays the
            // same, so the count never drops below the number actually running.
            if (_pending.Count > 0)
                next = _pending.Dequeue();
            else
                _runningCount--;
        }
        RaiseStateChanged();
        // The next job starts outside the lock; its own finally continues the chain.
        next?.Invoke();
    }

    private void RaiseStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);
}
