/*
 * Reads translation tables lazily from JSON resources embedded in the executing assembly, indexes
 * them by a locale code cut from each resource name, and persists the chosen locale through
 * UserPreferenceStore. The constructor restores a saved locale only when a matching resource
 * exists. The CurrentLocale setter keeps and saves any non-blank code even without a table, and
 * lookups then go straight to English. Parsed tables stay cached per locale for the catalog's
 * lifetime.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ZaltaTro.Core.Preferences;

namespace ZaltaTro.Core.Localization
{
    /// <summary>
    /// Loads translations from embedded JSON resources, one per locale. Lookups fall back to
    /// English, and a missing key is recorded via <see cref="Trace"/> and shown as a
    /// human-readable label derived from the key.
    /// </summary>
    public class LocaleCatalog
    {
        /// <summary>
        /// Locale to parsed key-to-text table, filled on first use of each locale.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _byLocale = new();
        /// <summary>
        /// Locale to manifest resource name, built once in the constructor; its keys form
        /// SupportedLocales.
        /// </summary>
        private readonly Dictionary<string, string> _resourceNameByLocale = new();
        private readonly UserPreferenceStore _preferenceStore;
        /// <summary>
        /// Stays "en" when no usable saved preference exists.
        /// </summary>
        private string _currentLocale = "en";

        public IReadOnlyList<string> SupportedLocales => _resourceNameByLocale.Keys.ToList();

        public string CurrentLocale
        {
            get => _currentLocale;
            set
            {
                // A blank value falls back to "en", but an unknown code such as "xx" is still kept
                // and saved.
                _currentLocale = string.IsNullOrWhiteSpace(value) ? "en" : value;
                EnsureLocaleLoaded(_currentLocale);
                _preferenceStore.SaveLocale(_currentLocale);
            }
        }

        public LocaleCatalog() : this(new UserPreferenceStore()) { }

        public LocaleCatalog(UserPreferenceStore preferenceStore)
        {
            _preferenceStore = preferenceStore;

            // Every embedded .json resource counts as a locale table; when two names end in the
            // same locale segment, the later one wins.
            foreach (var resourceName in Assembly.GetExecutingAssembly().GetManifestResourceNames()
                         .Where(n => n.EndsWith(".json")))
            {
                _resourceNameByLocale[ExtractLocaleFromResourceName(resourceName)] = resourceName;
            }

            // A saved code with no matching resource is ignored, leaving the default.
            var saved = _preferenceStore.LoadLocale();
            if (!string.IsNullOrWhiteSpace(saved) && _resourceNameByLocale.ContainsKey(saved))
            {
                _currentLocale = saved;
            }

            EnsureLocaleLoaded(_currentLocale);
        }

        private void EnsureLocaleLoaded(string locale)
        {
            if (_byLocale.ContainsKey(locale)) return;
            // Locales without a resource stay unloaded, so Get falls through to English for them.
            if (!_resourceNameByLocale.TryGetValue(locale, out var resourceName)) return;

            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)!;
            using var reader = new StreamReader(stream!);
            var json = reader.ReadToEnd();
            // Expects a flat JSON object whose values are all strings.
            _byLocale[locale] = JsonSerializer.Deserialize<Dictionary<string, string>>(json)!;
        }

        private static string ExtractLocaleFromResourceName(string resourceName)
        {
            // "App.Strings.de.json" loses ".json" and keeps the text after the last dot, "de"; a
            // stem with no dot is returned whole.
            var withoutExtension = resourceName[..^".json".Length];
            var lastDot = withoutExtension.LastIndexOf('.');
            return withoutExtension[(lastDot + 1)..];
        }

        public string Get(string locale, string key)
        {
            EnsureLocaleLoaded(locale);

            if (_byLocale.TryGetValue(locale, out var table) && table.TryGetValue(key, out var translated))
            {
                return translated;
            }

            // English is loaded on demand here because it may not be the current locale.
            EnsureLocaleLoaded("en");
            if (_byLocale.TryGetValue("en", out var english) && english.TryGetValue(key, out var englishTranslation))
            {
                return englishTranslation;
            }

            Trace.TraceWarning($"[LocaleCatalog] missing translation key '{key}' (locale '{locale}')");
            return DeriveMissingKeyLabel(key);
        }

        private static string DeriveMissingKeyLabel(string key)
        {
            // Uses the last non-empty segment with its first letter upper-cased, so
            // "common.offlineError" gives "OfflineError" and "a.b." gives "B". A key made only of
            // dots yields an empty string.
            var parts = key.Split('.');
            for (var i = parts.Length - 1; i >= 0; i--)
            {
                if (parts[i].Length > 0)
                {
                    return char.ToUpperInvariant(parts[i][0]) + parts[i][1..];
                }
            }

            return string.Empty;
        }

        public string Get(string key) => Get(CurrentLocale, key);

        /// <summary>
        /// True when the current locale's table or the English table holds the key, so that a
        /// caller can tell a real translation from the label that <see cref="Get(string)"/>
        /// derives on a miss.
        /// </summary>
        public bool HasTranslation(string key)
        {
            // Both tables are loaded first because this may run before any Get has loaded them.
            EnsureLocaleLoaded(CurrentLocale);
            EnsureLocaleLoaded("en");
            return (_byLocale.TryGetValue(CurrentLocale, out var table) && table.ContainsKey(key))
                   || (_byLocale.TryGetValue("en", out var english) && english.ContainsKey(key));
        }
    }
}
