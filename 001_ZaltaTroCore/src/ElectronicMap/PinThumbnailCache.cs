/*
 * Caches JPEG snapshots per device for map pins and shares one fetch among concurrent callers.
 * GetAsync looks up or creates a dictionary entry under a lock, then starts RunFetchAndStampAsync
 * without awaiting it. That fetch runs through FetchAsync under a semaphore and, when done,
 * re-stamps the entry's expiry with a success or failure TTL before completing the shared task. A
 * per-fetch token stops a finished fetch from overwriting an entry that a newer fetch has
 * replaced.
 */
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.Core.ElectronicMap
{
    public sealed record PinThumbnailResult(PinThumbnailStatus Status, byte[]? Jpeg, string Reason)
    {
        public static readonly PinThumbnailResult NotACamera =
            new(PinThumbnailStatus.NotACamera, null, string.Empty);
    }

    // Coalescing (single-flight) + concurrency-capped + TTL'd cache over
    // VideoCmsFrameService.GetSnapshotFrameAsync. Dedupes by DEVICE id.
    public sealed class PinThumbnailCache
    {
        public static readonly TimeSpan DefaultSuccessTtl = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan DefaultFailureTtl = TimeSpan.FromSeconds(5);
        public const int DefaultMaxConcurrency = 4;

        private readonly VideoCmsFrameService _frames;
        private readonly Func<int, bool> _isCamera;
        private readonly TimeSpan _successTtl;
        private readonly TimeSpan _failureTtl;
        private readonly SemaphoreSlim _concurrency;
        private readonly Func<DateTimeOffset> _now;
        private readonly object _lock = new();
        private readonly Dictionary<int, CacheEntry> _entries = new();
        /// <summary>
        /// This is incremented only under _lock, and each fetch gets its own value to tag its
        /// entry.
        /// </summary>
        private long _nextToken;

        public PinThumbnailCache(
            VideoCmsFrameService frames,
            Func<int, bool> isCamera,
            TimeSpan? successTtl = null,
            TimeSpan? failureTtl = null,
            int maxConcurrency = DefaultMaxConcurrency,
            Func<DateTimeOffset>? now = null)
        {
            _frames = frames;
            _isCamera = isCamera;
            _successTtl = successTtl ?? DefaultSuccessTtl;
            _failureTtl = failureTtl ?? DefaultFailureTtl;
            // The count caps simultaneous snapshot requests; a count of 0 leaves every fetch
            // waiting until its token is cancelled.
            _concurrency = new SemaphoreSlim(maxConcurrency);
            _now = now ?? (() => DateTimeOffset.UtcNow);
        }

        public Task<PinThumbnailResult> GetAsync(int deviceId, CancellationToken cancellationToken)
        {
            if (!_isCamera(deviceId))
                return Task.FromResult(PinThumbnailResult.NotACamera);

            TaskCompletionSource<PinThumbnailResult>? owned = null;
            long token = 0;
            lock (_lock)
            {
                // An unexpired entry is returned whether its task is still running, succeeded or
                // faulted, so repeat calls within the TTL reuse a failure too.
                if (_entries.TryGetValue(deviceId, out var existing) && existing.ExpiresAt > _now())
                    return existing.Task;
                token = ++_nextToken;
                // RunContinuationsAsynchronously keeps the continuations of awaiting callers from
                // running inline on the fetch path when the result is set.
                owned = new TaskCompletionSource<PinThumbnailResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                // While the fetch runs, the entry expires successTtl after the start, so a fetch
                // slower than that lets a later call start a second fetch with a new token.
                _entries[deviceId] = new CacheEntry(_now() + _successTtl, owned.Task, token);
            }
            // The first caller's token drives the shared fetch, so cancelling it while the fetch
            // waits for a slot faults the task that every coalesced caller awaits.
            _ = RunFetchAndStampAsync(deviceId, token, owned, cancellationToken);
            return owned.Task;
        }

        private async Task RunFetchAndStampAsync(int deviceId, long token, TaskCompletionSource<PinThumbnailResult> tcs, CancellationToken cancellationToken)
        {
            PinThumbnailResult? result = null;
            Exception? error = null;
            try
            {
                result = await FetchAsync(deviceId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Never let a stray exception escape into an unobserved task;
                // hand it to the waiting callers instead.
                error = ex;
            }

            // Only an Ok result earns the success TTL; Unavailable or an exception gets the
            // failure TTL. With the defaults, an Ok at t=2s expires at t=32s and a failure at t=2s
            // expires at t=7s.
            var ttl = result is not null && result.Status == PinThumbnailStatus.Ok
                ? _successTtl
                : _failureTtl;

            lock (_lock)
            {
                // The expiry is stamped before the task completes, which restarts the TTL from
                // completion time.
                if (_entries.TryGetValue(deviceId, out var existing) && existing.Token == token)
                    _entries[deviceId] = new CacheEntry(_now() + ttl, existing.Task, token);
            }

            if (error is not null)
                tcs.TrySetException(error);
            else
                tcs.TrySetResult(result!);
        }

        private async Task<PinThumbnailResult> FetchAsync(int deviceId, CancellationToken cancellationToken)
        {
            // If the wait is cancelled, WaitAsync throws before the try block, so no slot is
            // released that was never taken.
            await _concurrency.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var outcome = await _frames.GetSnapshotFrameAsync(0, deviceId, cancellationToken).ConfigureAwait(false);
                return outcome.IsSuccess
                    ? new PinThumbnailResult(PinThumbnailStatus.Ok, outcome.Jpeg, string.Empty)
                    : new PinThumbnailResult(PinThumbnailStatus.Unavailable, null, outcome.Message);
            }
            finally
            {
                _concurrency.Release();
            }
        }

        private sealed record CacheEntry(DateTimeOffset ExpiresAt, Task<PinThumbnailResult> Task, long Token);
    }
}
