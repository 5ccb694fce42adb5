using System.Collections.ObjectModel;
using System.Windows;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Preferences;

namespace ZaltaTro.App.Theming
{
    /// <summary>
    /// The app's colour themes. Each theme is a palette dictionary (Themes/{Id}.xaml) holding the
    /// brushes the styles and views look up; applying a theme swaps that dictionary in the
    /// application's merged dictionaries and remembers the choice in the user preferences.
    /// </summary>
    public sealed class ThemeCatalog
    {
        /// <summary>The bundled palette used when no theme has been chosen yet.</summary>
        public const string DefaultThemeId = "Prism";

        private const string PaletteFolder = "Theming/Themes/";

        /// <summary>Swatch colours shown in the theme picker; each matches its palette's background,
        /// border and accent.</summary>
        private static readonly (string Id, string Icon, string Bg, string Border, string Accent)[] Palettes =
        {
            ("Prism", "🔷", "#F5F6FA", "#D0D5E2", "#4F5BD5"),
            ("Dawn", "🌅", "#FFF7F0", "#E8CDB5", "#E0712C"),
            ("ClearSkies", "⛅", "#F1F8FE", "#BCD8EE", "#1E88D8"),
        };

        private readonly LocaleCatalog _locale;
        private readonly UserPreferenceStore _preferences;
        private readonly Collection<ResourceDictionary> _mergedDictionaries;

        /// <summary>Works on the running application's resources and the default preference file.</summary>
        public ThemeCatalog(LocaleCatalog locale)
            : this(locale, new UserPreferenceStore(), Application.Current.Resources.MergedDictionaries)
        {
        }

        public ThemeCatalog(LocaleCatalog locale, UserPreferenceStore preferences, Collection<ResourceDictionary> mergedDictionaries)
        {
            _locale = locale;
            _preferences = preferences;
            _mergedDictionaries = mergedDictionaries;
            CurrentThemeId = preferences.LoadThemeId() ?? DefaultThemeId;
        }

        /// <summary>The theme id last applied or saved; may be a variant of a bundled theme.</summary>
        public string CurrentThemeId { get; private set; }

        /// <summary>One option per bundled theme, named in the current locale.</summary>
        public IReadOnlyList<ThemeOption> Themes => Palettes
            .Select(p => new ThemeOption(p.Id, p.Icon, _locale.Get("theme." + char.ToLowerInvariant(p.Id[0]) + p.Id[1..]), p.Bg, p.Border, p.Accent))
            .ToList();

        /// <summary>
        /// The bundled theme an id belongs to: the theme itself, or for a variant id
        /// ("{Theme}-{variant}") its theme. Ids that name no bundled theme resolve to the default.
        /// </summary>
        public static string ResolveGroupId(string? themeId)
        {
            string id = themeId?.Trim() ?? string.Empty;
            foreach (var palette in Palettes)
            {
                if (string.Equals(id, palette.Id, StringComparison.OrdinalIgnoreCase)
                    || id.StartsWith(palette.Id + "-", StringComparison.OrdinalIgnoreCase))
                {
                    return palette.Id;
                }
            }

            return DefaultThemeId;
        }

        /// <summary>
        /// Replaces the active palette with the one <paramref name="themeId"/> resolves to and saves
        /// the choice. Views that read the brushes through DynamicResource repaint at once.
        /// </summary>
        public void ApplyTheme(string themeId)
        {
            var palette = new ResourceDictionary
            {
                Source = new Uri($"pack://application:,,,/ZaltaTro.App;component/src/{PaletteFolder}{ResolveGroupId(themeId)}.xaml", UriKind.Absolute)
            };

            // Any palette already merged (App.xaml's default, or a theme applied earlier) goes, so
            // exactly one palette is active.
            for (int i = _mergedDictionaries.Count - 1; i >= 0; i--)
            {
                if (_mergedDictionaries[i].Source?.OriginalString.Contains(PaletteFolder, StringComparison.OrdinalIgnoreCase) == true)
                {
                    _mergedDictionaries.RemoveAt(i);
                }
            }

            _mergedDictionaries.Insert(0, palette);
            CurrentThemeId = themeId;
            _preferences.SaveThemeId(themeId);
        }
    }
}
