/*
 * Keeps weakly referenced targets, each with a locale key and a setter callback, so RefreshAll can
 * reapply translated text after a locale change without keeping the targets alive. One lock guards
 * the entry list, and callbacks run outside it on a snapshot.
 */
namespace ZaltaTro.Core.Localization
{
    public sealed class LocalizedValueRegistry
    {
        private readonly object _gate = new();
        private readonly List<Entry> _entries = [];

        public int LiveCount
        {
            get
            {
                lock (_gate)
                {
                    // Counts live targets without pruning; collected entries are removed only by
                    // RefreshAll.
                    return _entries.Count(e => e.Target.IsAlive);
                }
            }
        }

        public void Register(object target, string key, Action<object, string> apply)
        {
            ArgumentNullException.ThrowIfNull(target);
            ArgumentNullException.ThrowIfNull(key);
            ArgumentNullException.ThrowIfNull(apply);

            lock (_gate)
            {
                // Duplicates are not merged, so registering the same target and key twice applies
                // the callback twice on each refresh.
                _entries.Add(new Entry(new WeakReference(target), key, apply));
            }
        }

        public int RefreshAll(LocaleCatalog catalog)
        {
            ArgumentNullException.ThrowIfNull(catalog);

            List<Entry> snapshot;
            lock (_gate)
            {
                // Dead entries are pruned and the list copied under the lock, so a callback that
                // registers new entries cannot alter the list being iterated.
                _entries.RemoveAll(e => !e.Target.IsAlive);
                snapshot = new List<Entry>(_entries);
            }

            var applied = 0;
            foreach (var entry in snapshot)
            {
                var target = entry.Target.Target;
                // A target can be collected between the prune and this read, so it is skipped and
                // left uncounted.
                if (target is null)
                {
                    continue;
                }

                entry.Apply(target, catalog.Get(entry.Key));
                applied++;
            }

            return applied;
        }

        private sealed record Entry(WeakReference Target, string Key, Action<object, string> Apply);
    }
}
