/*
 * Code-behind for a WPF tab that manages a library of site templates through two injected clients:
 * one lists, creates, clones, updates, deletes and restores versions of templates, the other binds
 * a site to a template. Each user action confirms with a dialog, then runs inside RunBusyAsync,
 * which locks the action controls, reports the outcome in StatusText and re-enables controls from
 * the current selection. The selected template and version live in two fields set by the grids'
 * selection handlers and read by every action. List reloads go through RefreshAsync with a token
 * from TabLoadGuard, and a cancelled load leaves the UI untouched. Three small one-way converters
 * for XAML bindings sit alongside.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Sites;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Only a string passes the pattern, so a non-string value such as an int 5 yields Collapsed just
/// like null or "".
/// </summary>
public sealed class TemplateIdToVisibilityConverter : IValueConverter
{
    /// <summary>Visible for a non-empty string, collapsed otherwise.</summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string text && !string.IsNullOrEmpty(text) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Meant for one-way bindings; any attempt to write a value back throws NotSupportedException.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Inverse of TemplateIdToVisibilityConverter for strings, but any non-string value, including an
/// int 0, yields Visible.
/// </summary>
public sealed class NullToCollapsedConverter : IValueConverter
{
    /// <summary>Collapsed for a non-empty string, visible for null or empty.</summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string text && !string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Null, true and any non-bool value all give Collapsed; only a boxed false gives Visible.
/// </summary>
public sealed class FalseToVisibilityConverter : IValueConverter
{
    /// <summary>Shows its bound element when the bound bool is false.</summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool flag && !flag ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Native WPF "Site Templates" tab. Lists the template library (or only the built-in system
/// templates), creates, clones, edits and deletes templates, lists and restores template versions,
/// and applies a template to a site by binding the site to it.
/// </summary>
public partial class SiteTemplatesTab : UserControl
{
    private readonly ISiteTemplateClient _client;
    private readonly ISiteManagementClient _managementClient;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Each refresh takes a fresh token from BeginLoad, and RefreshAsync checks it after the
    /// awaited list call before touching the UI.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Set only from the grid selection, so it holds the localized copy built by
    /// LocalizeSystemTemplate; its Id is the backend's, while its Name may be a translation.
    /// </summary>
    private SiteTemplateOut? _selectedTemplate;
    /// <summary>
    /// Must belong to _selectedTemplate; the template selection handler clears it whenever the
    /// template changes.
    /// </summary>
    private SiteTemplateVersion? _selectedVersion;

    /// <summary>
    /// Shared by the filter and both category combos; the first entry is the default for new
    /// templates.
    /// </summary>
    private static readonly string[] Categories =
    [
        "office",
        "retail",
        "warehouse",
        "campus",
        "public",
        "custom",
    ];

    public SiteTemplatesTab(
        ISiteTemplateClient client,
        ISiteManagementClient managementClient,
        LocaleCatalog locale)
    {
        InitializeComponent();
        _client = client;
        _managementClient = managementClient;
        _locale = locale;

        // "all" is a sentinel prepended only for filtering; RefreshAsync turns it into a null
        // filter.
        CategoryFilterCombo.ItemsSource = new[] { "all" }.Concat(Categories).ToList();
        // The IsLoaded checks in the change handlers stop a selection made before loading from
        // starting its own refresh, so the first load comes from Loaded.
        CategoryFilterCombo.SelectedIndex = 0;
        NewCategoryCombo.ItemsSource = Categories;
        NewCategoryCombo.SelectedIndex = 0;
        // Gets no default selection; TemplatesGrid_SelectionChanged fills it from the selected
        // template.
        EditCategoryCombo.ItemsSource = Categories;

        // WPF raises Loaded each time the control re-enters the visual tree, so every re-entry
        // starts a new load with a new token.
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Uses a record with-expression, so the backend's record is left unchanged and only the
    /// returned copy carries the translated text.
    /// </summary>
    private SiteTemplateOut LocalizeSystemTemplate(SiteTemplateOut template)
    {
        // Built-in system templates render a localized name/description from the key derived from
        // their slug (e.g. "siteTemplates.presets.office_3_purple.name"), falling back to the
        // backend's name/description when no translation exists for that key. Only the naming
        // changes here; the config stays exactly as the backend returned it.
        if (!template.IsSystem || string.IsNullOrEmpty(template.Slug))
        {
            return template;
        }

        var nameKey = $"siteTemplates.presets.{template.Slug}.name";
        var descriptionKey = $"siteTemplates.presets.{template.Slug}.description";

        // LocaleCatalog.Get shows a label derived from the key on a miss (e.g. "Name"), so
        // HasTranslation decides whether the backend value is replaced.
        return template with
        {
            Name = _locale.HasTranslation(nameKey) ? _locale.Get(nameKey) : template.Name,
            Description = _locale.HasTranslation(descriptionKey) ? _locale.Get(descriptionKey) : template.Description,
        };
    }

    /// <summary>
    /// Counts come from the list as returned, not the localized copies, which is equivalent because
    /// localization never changes IsSystem; for 7 templates with 2 system ones the cards read 7, 2
    /// and 5.
    /// </summary>
    private void UpdateSummaryCards(IReadOnlyList<SiteTemplateOut> templates)
    {
        // Invariant culture keeps the counts as plain digits whatever the UI culture.
        SummaryTotalText.Text = templates.Count.ToString(CultureInfo.InvariantCulture);
        SummarySystemText.Text = templates.Count(t => t.IsSystem).ToString(CultureInfo.InvariantCulture);
        SummaryCustomText.Text = templates.Count(t => !t.IsSystem).ToString(CultureInfo.InvariantCulture);
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) =>
        await RefreshAsync(_loadGuard.BeginLoad());

    /// <summary>
    /// Skipped until loaded so constructor setup of the combo does not trigger a second load.
    /// </summary>
    private async void CategoryFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded) await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void SystemOnlyCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (IsLoaded) await RefreshAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// Reads the filter controls, calls the system-only or full list endpoint, and writes the grid,
    /// summary cards and status only while the token is still live.
    /// </summary>
    private async Task RefreshAsync(CancellationToken token)
    {
        var selectedCategory = CategoryFilterCombo.SelectedItem as string;
        // An empty or "all" selection becomes null, which is passed to the client as "no category
        // filter".
        var categoryFilter = string.IsNullOrEmpty(selectedCategory) || selectedCategory == "all"
            ? null
            : selectedCategory;

        await RunBusyAsync(async () =>
        {
            try
            {
                // IsChecked is a bool?, so an indeterminate (null) check box counts as unchecked
                // and lists every template.
                var templates = SystemOnlyCheck.IsChecked == true
                    ? await _client.ListSystemAsync(categoryFilter)
                    : await _client.ListAsync(categoryFilter);
                // If the token was cancelled while the list call ran, this load ends without
                // changing the grid, cards or status.
                if (token.IsCancellationRequested) return;

                // The grid receives localized copies, so later selections, dialogs and status
                // messages show the translated names.
                TemplatesGrid.ItemsSource = templates.Select(LocalizeSystemTemplate).ToList();
                UpdateSummaryCards(templates);
                // The "t" format prints a short time in the current culture.
                StatusText.Text = $"Loaded {templates.Count} template(s) at {DateTime.Now:t}.";
            }
            catch (SiteTemplateException ex)
            {
                // A cancelled load stays silent on failure too, so it cannot overwrite a newer
                // load's status.
                if (token.IsCancellationRequested) return;
                StatusText.Text = $"Failed to list site templates: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                if (token.IsCancellationRequested) return;
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Setting the grid's items can change its selection, so this also runs after refreshes, not
    /// only on user clicks.
    /// </summary>
    private void TemplatesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedTemplate = TemplatesGrid.SelectedItem as SiteTemplateOut;
        var hasSelection = _selectedTemplate is not null;

        CloneButton.IsEnabled = hasSelection;
        EditNameBox.IsEnabled = hasSelection;
        EditDescriptionBox.IsEnabled = hasSelection;
        EditCategoryCombo.IsEnabled = hasSelection;
        EditButton.IsEnabled = hasSelection;
        DeleteButton.IsEnabled = hasSelection;
        ViewVersionsButton.IsEnabled = hasSelection;
        ApplySiteIdBox.IsEnabled = hasSelection;
        ApplyToSiteButton.IsEnabled = hasSelection;

        // Versions of the previous template are discarded so Restore cannot send one template's
        // version number for another.
        VersionsGrid.ItemsSource = null;
        RestoreVersionButton.IsEnabled = false;
        _selectedVersion = null;

        EditNameBox.Text = _selectedTemplate?.Name ?? string.Empty;
        EditDescriptionBox.Text = _selectedTemplate?.Description ?? string.Empty;
        // A null category, or one not in Categories, leaves the combo without a selection, and an
        // edit then sends a null category.
        EditCategoryCombo.SelectedItem = _selectedTemplate?.Category;

        // Shows nothing when there is no selection; otherwise name, category (or "uncategorized"),
        // description, version, use count, system flag and the SSID and VLAN counts from Config.
        DetailSummaryText.Text = _selectedTemplate is null
            ? string.Empty
            : $"{_selectedTemplate.Name} ({_selectedTemplate.Category ?? "uncategorized"})\n" +
              $"{_selectedTemplate.Description}\n" +
              $"Version {_selectedTemplate.Version} | " +
              $"Used {_selectedTemplate.UseCount} time(s) | " +
              $"{(_selectedTemplate.IsSystem ? "System template" : "Custom template")}\n" +
              $"SSIDs: {_selectedTemplate.Config.Ssids.Count}, VLANs: {_selectedTemplate.Config.Vlans.Count}";
    }

    /// <summary>
    /// Restore is enabled only while a version row is selected.
    /// </summary>
    private void VersionsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedVersion = VersionsGrid.SelectedItem as SiteTemplateVersion;
        RestoreVersionButton.IsEnabled = _selectedVersion is not null;
    }

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        // The name is trimmed, so a name of only spaces is rejected below.
        var name = NewNameBox.Text?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            StatusText.Text = "Enter a template name.";
            return;
        }

        // Falls back to "office" if nothing is selected in the combo.
        var category = NewCategoryCombo.SelectedItem as string ?? "office";
        var description = NewDescriptionBox.Text ?? string.Empty;

        var owner = Window.GetWindow(this);
        if (!ConfirmationDialog.Ask(owner, "Confirm create template", $"Create a new site template \"{name}\" in category \"{category}\"? You can edit its SSID/VLAN config afterwards."))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                // New templates start with an empty SSID/VLAN config.
                await _client.CreateAsync(new SiteTemplateCreateRequest(name, description, category, SiteTemplateConfig.Empty()));
                StatusText.Text = $"Template \"{name}\" created at {DateTime.Now:t}.";
                // The input boxes are cleared only after a successful create, so a failure keeps
                // what the user typed.
                NewNameBox.Text = string.Empty;
                NewDescriptionBox.Text = string.Empty;
                // The refresh runs inside this RunBusyAsync call and uses its own new load token.
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (SiteTemplateException ex)
            {
                StatusText.Text = $"Failed to create template: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void CloneButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTemplate is null) return;
        // Captured locally so a selection change during the awaits cannot change which template is
        // cloned.
        var template = _selectedTemplate;

        var owner = Window.GetWindow(this);
        if (!ConfirmationDialog.Ask(owner, "Confirm clone template", $"Clone template \"{template.Name}\"? This creates a new, independent copy named \"Copy of {template.Name}\"."))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var cloned = await _client.CloneAsync(template.Id);
                // The clone's name comes from the backend's response, not from the "Copy of" text
                // in the dialog.
                StatusText.Text = $"Cloned \"{template.Name}\" to \"{cloned.Name}\" at {DateTime.Now:t}.";
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (SiteTemplateException ex)
            {
                StatusText.Text = $"Failed to clone template: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void EditButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTemplate is null) return;
        var template = _selectedTemplate;
        // The name is trimmed but the description is sent exactly as typed.
        var newName = EditNameBox.Text?.Trim();
        var newDescription = EditDescriptionBox.Text ?? string.Empty;
        var newCategory = EditCategoryCombo.SelectedItem as string;

        if (string.IsNullOrEmpty(newName))
        {
            StatusText.Text = "Template name cannot be empty.";
            return;
        }

        var owner = Window.GetWindow(this);
        if (!ConfirmationDialog.Ask(owner, "Confirm update template", $"Update template \"{template.Name}\" (name/description/category)?"))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _client.UpdateAsync(template.Id, new SiteTemplateUpdateRequest(newName, newDescription, newCategory));
                // The status uses the name from before the edit, held by the captured template.
                StatusText.Text = $"Template \"{template.Name}\" updated at {DateTime.Now:t}.";
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (SiteTemplateException ex)
            {
                StatusText.Text = $"Failed to update template: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTemplate is null) return;
        var template = _selectedTemplate;

        // Deleting is irreversible, so the user has to type the template name to confirm.
        var owner = Window.GetWindow(this);
        // The text the user must type is the name shown in the grid, which for system templates
        // may be the translated name.
        if (!ConfirmationDialog.AskTyped(owner, "Confirm delete template", $"Delete template \"{template.Name}\"? This removes it from the library (cloned copies and any site already using it are unaffected).", template.Name))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _client.DeleteAsync(template.Id);
                StatusText.Text = $"Template \"{template.Name}\" deleted at {DateTime.Now:t}.";
                // Cleared before the refresh so selection-based actions stop targeting the deleted
                // Id until a row is selected again.
                _selectedTemplate = null;
                await RefreshAsync(_loadGuard.BeginLoad());
            }
            catch (SiteTemplateException ex)
            {
                StatusText.Text = $"Failed to delete template: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void ViewVersionsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTemplate is null) return;
        var template = _selectedTemplate;

        await RunBusyAsync(async () =>
        {
            try
            {
                var versions = await _client.ListVersionsAsync(template.Id);
                // These rows stay until the template selection changes or a restore reloads them.
                VersionsGrid.ItemsSource = versions;
                StatusText.Text = $"Loaded {versions.Count} version(s) for \"{template.Name}\" at {DateTime.Now:t}.";
            }
            catch (SiteTemplateException ex)
            {
                StatusText.Text = $"Failed to list versions: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    private async void RestoreVersionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTemplate is null || _selectedVersion is null) return;
        var template = _selectedTemplate;
        var version = _selectedVersion;

        var owner = Window.GetWindow(this);
        // Requires both a template and a version; the version number comes from the selected row.
        if (!ConfirmationDialog.Ask(owner, "Confirm restore version", $"Restore template \"{template.Name}\" to version {version.Version}? This updates the live config to that version's snapshot; the current config becomes a new history entry, nothing is deleted."))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _client.RestoreVersionAsync(template.Id, version.Version);
                StatusText.Text = $"Template \"{template.Name}\" restored to version {version.Version} at {DateTime.Now:t}.";
                // The list is refreshed first, and the versions are fetched afterwards, because
                // the refresh can change the grid selection, whose handler empties VersionsGrid.
                await RefreshAsync(_loadGuard.BeginLoad());
                var versions = await _client.ListVersionsAsync(template.Id);
                VersionsGrid.ItemsSource = versions;
            }
            catch (SiteTemplateException ex)
            {
                StatusText.Text = $"Failed to restore version: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    /// <summary>
    /// Trims, then parses with int.TryParse's default integer style: " 42 " gives 42 and "-3" gives
    /// -3, while null, "" or "4.2" return false with siteId set to 0.
    /// </summary>
    internal static bool TryParseApplySiteId(string? rawValue, out int siteId) =>
        int.TryParse(rawValue?.Trim(), out siteId);

    /// <summary>
    /// Uses the site management client, so its failures surface as SiteManagementException rather
    /// than SiteTemplateException.
    /// </summary>
    private async void ApplyToSiteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedTemplate is null) return;
        var template = _selectedTemplate;

        if (!TryParseApplySiteId(ApplySiteIdBox.Text, out var siteId))
        {
            StatusText.Text = "Enter a numeric site id.";
            return;
        }

        var owner = Window.GetWindow(this);
        // The doubled braces in the interpolated string print as literal braces around id.
        if (!ConfirmationDialog.Ask(owner, "Confirm apply template", $"Apply template \"{template.Name}\" to site {siteId}? This binds the site to the selected template and uses the same /api/sites/{{id}}/bind-template flow as the website's apply path."))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                await _managementClient.BindTemplateAsync(siteId, template.Id);
                // The template list is not reloaded after applying.
                StatusText.Text = $"Template \"{template.Name}\" applied to site {siteId} at {DateTime.Now:t}.";
            }
            catch (SiteManagementException ex)
            {
                StatusText.Text = $"Failed to apply template to site {siteId}: {ex.Message}";
            }
            catch (HttpRequestException)
            {
                StatusText.Text = _locale.Get("common.offlineError");
            }
        });
    }

    // Disables every action control while a call runs and re-enables them from the current
    // selection afterwards, so no action is double-submitted or enabled when it is unavailable.
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        CreateButton.IsEnabled = false;
        CloneButton.IsEnabled = false;
        EditNameBox.IsEnabled = false;
        EditDescriptionBox.IsEnabled = false;
        EditCategoryCombo.IsEnabled = false;
        EditButton.IsEnabled = false;
        DeleteButton.IsEnabled = false;
        ViewVersionsButton.IsEnabled = false;
        RestoreVersionButton.IsEnabled = false;
        ApplySiteIdBox.IsEnabled = false;
        ApplyToSiteButton.IsEnabled = false;

        try
        {
            // Exceptions other than the ones each action catches still run the finally block and
            // then propagate to the calling async void handler.
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
            CreateButton.IsEnabled = true;

            // Read at the end, not the start, because the action may have cleared the selection or
            // a refresh may have changed it.
            var hasSelection = _selectedTemplate is not null;
            CloneButton.IsEnabled = hasSelection;
            EditNameBox.IsEnabled = hasSelection;
            EditDescriptionBox.IsEnabled = hasSelection;
            EditCategoryCombo.IsEnabled = hasSelection;
            EditButton.IsEnabled = hasSelection;
            DeleteButton.IsEnabled = hasSelection;
            ViewVersionsButton.IsEnabled = hasSelection;
            // Restore depends on a selected version, not only on a selected template.
            RestoreVersionButton.IsEnabled = _selectedVersion is not null;
            ApplySiteIdBox.IsEnabled = hasSelection;
            ApplyToSiteButton.IsEnabled = hasSelection;
        }
    }
}
