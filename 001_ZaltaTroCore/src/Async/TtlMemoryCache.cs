using System.Collections.Concurrent;

namespace ZaltaTro.Core.Async;

/// <summary>
/// A small in-process cache for slow-changing, read-mostly data, so repeated
/// lookups and panel re-opens stop round-tripping the server for data that
/// has not changed.
///
/// Entries expire after a TTL; the next read fetches fresh and refreshes the
/// entry. Concurrent misses for the same key share one in-flight fetch
/// instead of stampeding the server. Time is injectable purely so tests can
/// exercise expiry deterministically - callers use the default.
/// </summary>
public sealed class TtlMemoryCache<TKey, TValue> where TKey : notnull
{
    private sealed record Entry(TValue Value, DateTimeOffset ExpiresAt);

    private readonly TimeSpan _defaultTtl;
    private readonly Func<DateTimeOffset> _now;
    private readonly ConcurrentDictionary<TKey, Entry> _entries = new();
    private readonly ConcurrentDictionary<TKey, Lazy<Task<TValue>>> _inFlight = new();

    public TtlMemoryCache(TimeSpan defaultTtl, Func<DateTimeOffset>? now = null)
    {
        // A zero or negative TTL would make every entry expire on arrival, so it is rejected here.
        if (defaultTtl <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(defaultTtl), "TTL must be positive.");
        _defaultTtl = defaultTtl;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<TValue> GetOrAddAsync(TKey key, Func<Task<TValue>> factory, TimeSpan? ttl = null)
    {
        var now = _now();
        // The strict comparison means an entry is already expired at the exact instant ExpiresAt
        // is reached.
        if (_entries.TryGetValue(key, out var hit) && hit.ExpiresAt > now)
        {
            return hit.Value;
        }

        // Single-flight: concurrent missers await the same fetch rather than
        // each issuing their own request.
        var flight = _inFlight.GetOrAdd(key, _ => new Lazy<Task<TValue>>(() => FetchAndCacheAsync(key, factory, ttl)));
        try
        {
            return await flight.Value.ConfigureAwait(false);
        }
        finally
        {
            // A failed fetch must not poison every later read, so the next
            // caller starts fresh once this flight settles.
            _inFlight.TryRemove(new KeyValuePair<TKey, Lazy<Task<TValue>>>(key, flight));
        }
    }

    private async Task<TValue> FetchAndCacheAsync(TKey key, Func<Task<TValue>> factory, TimeSpan? ttl)
    {
        var value = await factory().ConfigureAwait(false);
        // Expiry counts from when the fetch finishes, not when it starts: with a 5-minute TTL and
        // a 2-second fetch, the entry lasts 5 minutes after the value arrives.
        _entries[key] = new Entry(value, _now() + (ttl ?? _defaultTtl));
        return value;
    }

    /// <summary>
    /// Only stored entries are removed; a fetch already in flight can still write its value back
    /// afterwards.
    /// </summary>
    public void Invalidate(TKey key) => _entries.TryRemove(key, out _);

    public void Clear() => _entries.Clear();
}
