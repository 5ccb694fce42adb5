/*
 * Lets the user switch locale and theme from two chip popups, and shows the assembly version
 * beside them. Each option button stores its locale code or theme id in Tag, and the shared click
 * handlers read that value back. A real change is written to the injected catalog first, then
 * RefreshUi rebuilds both popups, and only then is the matching event raised. Subscribers
 * therefore always see the updated catalog and the rebuilt picker.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using ZaltaTro.App.Theming;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Controls;

/// <summary>
/// Header picker bar with two chip buttons:
///
///   • Language chip — flag emoji + popup with 12 locale options
///     (display name + flag + ✔ on the current one)
///   • Theme chip — popup with a grid of colour-swatch thumbnails
///     (one per theme); each swatch shows the Bg + Accent + Border
///     palette with the theme name below
///
/// Changing locale updates the LocaleCatalog and raises LocaleChanged;
/// changing theme applies it through ThemeCatalog.ApplyTheme and raises
/// ThemeChanged.
///
/// Popup mechanics:
/// - Popups are positioned next to their chip and close on outside click.
/// - Clicking a chip button toggles its popup.
/// - Each chip click closes the OTHER popup so only one is open at a time.
/// </summary>
public partial class LocalePicker : UserControl
{
    /// <summary>
    /// Supplied by the caller and changed in place when a locale is picked. It provides the current
    /// locale, the supported locale set and the localized tooltip and title strings.
    /// </summary>
    private readonly LocaleCatalog _catalog;
    private readonly ThemeCatalog _themeCatalog;

    public event Action? LocaleChanged;
    public event Action? ThemeChanged;

    public LocalePicker(LocaleCatalog catalog, ThemeCatalog themeCatalog)
    {
        InitializeComponent();
        _catalog = catalog;
        _themeCatalog = themeCatalog;
        // Must run after both catalogs are assigned, because RefreshUi reads them right away.
        RefreshUi();
        // Display the app version in the picker row.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        var versionText = version is null ? "" : $"v{version.Major}.{version.Minor}.{version.Build}";
        AppVersionText.Text = versionText;
        // TrimEnd drops the trailing space that would otherwise remain when versionText is empty.
        AppVersionText.ToolTip = ("FenvoRix Windows " + versionText).TrimEnd();
    }

    private void LanguageButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing the other popup first keeps at most one popup open. The toggle then opens this
        // one or closes it if it was already open.
        ThemePopup.IsOpen = false;
        LanguagePopup.IsOpen = !LanguagePopup.IsOpen;
    }

    private void ThemeButton_Click(object sender, RoutedEventArgs e)
    {
        LanguagePopup.IsOpen = false;
        ThemePopup.IsOpen = !ThemePopup.IsOpen;
    }

    /// <summary>
    /// Keeps IsOpen false however the popup was dismissed, so the next chip click's toggle opens it
    /// again.
    /// </summary>
    private void LanguagePopup_Closed(object? sender, EventArgs e) => LanguagePopup.IsOpen = false;
    private void ThemePopup_Closed(object? sender, EventArgs e) => ThemePopup.IsOpen = false;

    private void LocaleOptionButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-picking the current locale, or a sender without a string Tag, only closes the popup.
        // No rebuild happens and LocaleChanged is not raised.
        if (sender is not Button { Tag: string code } || code == _catalog.CurrentLocale)
        {
            LanguagePopup.IsOpen = false;
            return;
        }
        // Order matters: the catalog is updated before RefreshUi, which reads CurrentLocale for
        // the flag and checkmark, and both happen before LocaleChanged so handlers see the new
        // locale.
        _catalog.CurrentLocale = code;
        RefreshUi();
        LocaleChanged?.Invoke();
        LanguagePopup.IsOpen = false;
    }

    private void ThemeOptionButton_Click(object sender, RoutedEventArgs e)
    {
        // The skip test compares against the exact current theme id. Highlighting in
        // RebuildThemeOptions instead compares against the resolved group id.
        if (sender is not Button { Tag: string themeId } || themeId == _themeCatalog.CurrentThemeId)
        {
            ThemePopup.IsOpen = false;
            return;
        }
        _themeCatalog.ApplyTheme(themeId);
        RefreshUi();
        ThemeChanged?.Invoke();
        ThemePopup.IsOpen = false;
    }

    /// <summary>
    /// Rebuilds the picker buttons + popup contents from scratch on
    /// every state change, which keeps visual state consistent (the
    /// current-selection checkmark moves correctly when the user
    /// switches).
    /// </summary>
    private void RefreshUi()
    {
        // Falls back to the globe when the current locale has no entry in LocaleOptions.
        LanguageButtonText.Text = ResolveFlagForLocale(LocaleOptions, _catalog.CurrentLocale);
        LanguageButton.ToolTip = _catalog.Get("common.language");
        ThemeButton.ToolTip = _catalog.Get("common.theme");
        LanguagePopupTitle.Text = _catalog.Get("common.selectLanguage");
        ThemePopupTitle.Text = _catalog.Get("common.selectTheme");
        RebuildLocaleOptions();
        RebuildThemeOptions();
    }

    /// <summary>
    /// Code is the value written to LocaleCatalog.CurrentLocale. Label and Flag are only displayed.
    /// </summary>
    internal sealed record LocaleOption(string Code, string Label, string Flag);

    /// <summary>
    /// Array order is the popup order. An entry appears only if the catalog also lists its code as
    /// supported.
    /// </summary>
    internal static readonly LocaleOption[] LocaleOptions =
    {
        new("zh-TW", "繁體中文", "🇹🇼"),
        new("en", "English", "🇺🇸"),
        new("ja", "日本語", "🇯🇵"),
        new("es", "Español", "🇪🇸"),
        new("fr", "Français", "🇫🇷"),
        new("de", "Deutsch", "🇩🇪"),
        new("cs", "Čeština", "🇨🇿"),
        new("ms", "Bahasa Melayu", "🇲🇾"),
        new("vi", "Tiếng Việt", "🇻🇳"),
        new("ar", "العربية", "🇸🇦"),
        new("nl", "Nederlands", "🇳🇱"),
        new("pt", "Português", "🇵🇹")
    };

    /// <summary>
    /// Matching is exact: "en" gives 🇺🇸, while "en-GB" matches nothing and gives 🌐.
    /// </summary>
    internal static string ResolveFlagForLocale(IReadOnlyList<LocaleOption> options, string currentLocale) =>
        options.FirstOrDefault(option => option.Code == currentLocale)?.Flag ?? "🌐";

    /// <summary>
    /// Keeps the order of options. A supported locale with no entry in options is never shown.
    /// </summary>
    internal static List<LocaleOption> FilterSupportedOptions(
        IReadOnlyList<LocaleOption> options,
        IReadOnlyCollection<string> supportedLocales) =>
        options.Where(option => supportedLocales.Contains(option.Code)).ToList();

    private void RebuildLocaleOptions()
    {
        // Clearing first stops each refresh from appending a second copy of every button.
        LanguageOptionsHost.Children.Clear();
        // Only locales the catalog supports are selectable. Order follows LocaleOptions (picker
        // curation), not catalog order.
        foreach (var option in FilterSupportedOptions(LocaleOptions, _catalog.SupportedLocales))
        {
            // The locale code goes into Tag, where LocaleOptionButton_Click reads it back.
            var btn = BuildSecondaryButton(option.Code, LocaleOptionButton_Click, new Thickness(0, 0, 0, 8));
            btn.MinWidth = 180;
            btn.Content = BuildLocaleOptionContent(option, isSelected: option.Code == _catalog.CurrentLocale);
            ApplySelectedChrome(btn, isSelected: option.Code == _catalog.CurrentLocale);
            LanguageOptionsHost.Children.Add(btn);
        }
    }

    private void RebuildThemeOptions()
    {
        ThemeOptionsHost.Children.Clear();
        // The current id is resolved to its group, so the group's swatch gets the checkmark even
        // when a variant within that group is active.
        var currentGroupId = ThemeCatalog.ResolveGroupId(_themeCatalog.CurrentThemeId);
        foreach (var theme in _themeCatalog.Themes)
        {
            var isSelected = theme.Id == currentGroupId;
            // Right and bottom margins space the swatches apart in both directions.
            var btn = BuildSecondaryButton(theme.Id, ThemeOptionButton_Click, new Thickness(0, 0, 8, 8));
            btn.Padding = new Thickness(8);
            btn.Content = BuildThemeOptionContent(theme, isSelected);
            ApplySelectedChrome(btn, isSelected: isSelected);
            ThemeOptionsHost.Children.Add(btn);
        }
    }

    /// <summary>
    /// FindResource throws if "SecondaryButtonStyle" cannot be found from this control.
    /// </summary>
    private Button BuildSecondaryButton(string tag, RoutedEventHandler clickHandler, Thickness margin)
    {
        var btn = new Button
        {
            Tag = tag,
            Margin = margin,
            Style = (Style)FindResource("SecondaryButtonStyle")
        };
        btn.Click += clickHandler;
        return btn;
    }

    private UIElement BuildLocaleOptionContent(LocaleOption option, bool isSelected)
    {
        // Columns are auto, star, auto: the flag and checkmark keep their natural width, and the
        // label takes the space between them. This pushes the checkmark to the right edge.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var flag = new TextBlock { Text = option.Flag, FontSize = 16, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(flag);

        var label = new TextBlock
        {
            Text = option.Label,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // A resource reference, not a fixed brush, so the label recolors when a new theme replaces
        // the brush.
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);

        if (isSelected)
        {
            var check = BuildCheckmark();
            Grid.SetColumn(check, 2);
            grid.Children.Add(check);
        }
        return grid;
    }

    private UIElement BuildThemeOptionContent(ThemeOption theme, bool isSelected)
    {
        var host = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Swatch — Bg tile with a fixed-size accent dot inset bottom-right,
        // checkmark top-left when selected, theme-name label below.
        var swatchGrid = new Grid
        {
            Width = 44,
            Height = 44,
            Margin = new Thickness(0, 0, 0, 6)
        };
        // Theme.Bg and Theme.Border are color strings parsed by BrushConverter, such as "#1E1E1E"
        // or a named color. An unparsable string makes the conversion throw.
        var bgTile = new Border
        {
            Background = (Brush?)new BrushConverter().ConvertFromString(theme.Bg),
            BorderBrush = (Brush?)new BrushConverter().ConvertFromString(theme.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10)
        };
        swatchGrid.Children.Add(bgTile);

        // A 16×16 box with corner radius 8 becomes a circle, inset 2 px from the bottom-right
        // corner of the 44 px tile.
        var accentDot = new Border
        {
            Width = 16,
            Height = 16,
            Background = (Brush?)new BrushConverter().ConvertFromString(theme.Accent),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 2, 2)
        };
        swatchGrid.Children.Add(accentDot);

        if (isSelected)
        {
            var check = BuildCheckmark();
            // Top-left placement keeps the checkmark clear of the accent dot in the bottom-right
            // corner.
            check.HorizontalAlignment = HorizontalAlignment.Left;
            check.VerticalAlignment = VerticalAlignment.Top;
            swatchGrid.Children.Add(check);
        }
        host.Children.Add(swatchGrid);

        // Names wider than 80 px wrap onto further lines instead of widening the swatch button.
        var nameLabel = new TextBlock
        {
            Text = theme.Name,
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 80
        };
        nameLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        host.Children.Add(nameLabel);

        return host;
    }

    private TextBlock BuildCheckmark()
    {
        var check = new TextBlock
        {
            Text = "✔",
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Tracks AccentBrush dynamically, so the checkmark takes the accent color of whichever
        // theme is active.
        check.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        return check;
    }

    /// <summary>
    /// Selected buttons take hover background and accent border as live theme resources. Others get
    /// a local transparent background, and their border brush is cleared so the style's value shows
    /// through.
    /// </summary>
    private void ApplySelectedChrome(Button button, bool isSelected)
    {
        if (isSelected)
        {
            button.SetResourceReference(Control.BackgroundProperty, "BgHoverBrush");
            button.SetResourceReference(Control.BorderBrushProperty, "AccentBrush");
        }
        else
        {
            button.Background = Brushes.Transparent;
            button.ClearValue(Control.BorderBrushProperty);
        }
    }
}
