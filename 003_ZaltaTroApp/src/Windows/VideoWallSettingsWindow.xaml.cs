/*
 * Lets the user assign each attached host screen a saved camera view name, or leave it unassigned,
 * and pushes the result to a VideoWallController. Rows are built from the current screens and the
 * view store's names. Each row pairs a screen index with a combo whose first item is the localized
 * Unassigned label. Apply turns the rows into assignments and has VideoWallSettingsPlanBuilder
 * convert them into requests against freshly loaded views. It then reports placed, unplaced and
 * missing-view counts. Clear All clears the controller and resets every combo.
 */
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Localization;
using ZaltaTro.App.WindowLayout;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Core.WindowLayout;

namespace ZaltaTro.App.Windows;

/// <summary>Configures a dedicated Video Wall: one wall screen per host screen, each
/// assigned to a camera group (a saved Camera View name) or left unassigned.</summary>
public partial class VideoWallSettingsWindow : Window
{
    private readonly LocaleCatalog _locale;
    private readonly SavedCameraViewStore _viewStore;
    private readonly VideoWallController _controller;
    private readonly List<ScreenRow> _rows = [];
    private string _unassignedLabel = string.Empty;

    /// <summary>
    /// Missing dependencies default to new instances; the default controller creates one
    /// VideoWallPaneWindow per placement.
    /// </summary>
    public VideoWallSettingsWindow(LocaleCatalog locale, SavedCameraViewStore? viewStore = null,
        VideoWallController? controller = null)
    {
        InitializeComponent();
        _locale = locale;
        _viewStore = viewStore ?? new SavedCameraViewStore();
        _controller = controller ?? new VideoWallController(placement => new VideoWallPaneWindow(placement));
        BuildScreenRows();
    }

    private void RefreshScreensButton_Click(object sender, RoutedEventArgs e) => BuildScreenRows();

    /// <summary>(Re)builds one host-screen row per attached display, preserving each screen's current
    /// selection when re-running (e.g. after the monitor setup changes).</summary>
    private void BuildScreenRows()
    {
        // Read before the rows are cleared and keyed by screen index, so after a monitor change a
        // selection follows position, not the physical display; unassigned rows store null.
        var previousSelections = _rows.ToDictionary(r => r.ScreenIndex, r => GetSelectedViewName(r.Combo));
        _rows.Clear();
        ScreensList.Items.Clear();

        // Item 0 of every dropdown is this label, and GetSelectedViewName relies on that position.
        _unassignedLabel = _locale.Get("videoWallSettingsWindow.unassignedOption");
        var screens = WindowLayoutController.CurrentScreens();
        var viewNames = _viewStore.Load().Views.Select(v => v.Name).ToList();

        NoViewsHintText.Visibility = viewNames.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var dropdownItems = new List<string> { _unassignedLabel };
        dropdownItems.AddRange(viewNames);

        // Pre-select each screen's live group when there's no remembered selection;
        // only falls back to Unassigned otherwise.
        var liveGroups = _controller.ActivePaneGroupsByScreen;

        for (var i = 0; i < screens.Count; i++)
        {
            var screen = screens[i];
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };

            var label = new TextBlock
            {
                Text = string.Format(_locale.Get("videoWallSettingsWindow.screenLabel"), i + 1, screen.Width, screen.Height),
                Width = 150,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            DockPanel.SetDock(label, Dock.Left);

            // A remembered selection wins over the controller's live group, and either one is
            // dropped if the name is no longer saved. If "Lobby" was remembered but deleted and
            // the live group is "Yard", then "Yard" is selected. Because preferred is always a
            // saved name, IndexOf yields at least 1.
            var remembered = previousSelections.TryGetValue(i, out var prev) && viewNames.Contains(prev) ? prev : null;
            var live = liveGroups.TryGetValue(i, out var liveName) && viewNames.Contains(liveName) ? liveName : null;
            var preferred = remembered ?? live;
            var combo = new ComboBox
            {
                Width = 220,
                ItemsSource = dropdownItems,
                SelectedIndex = preferred == null ? 0 : dropdownItems.IndexOf(preferred)
            };

            row.Children.Add(label);
            row.Children.Add(combo);
            ScreensList.Items.Add(row);
            _rows.Add(new ScreenRow(i, combo));
        }

        // With no screens the list stays empty and this message explains why.
        StatusText.Text = screens.Count == 0 ? _locale.Get("videoWallSettingsWindow.noScreens") : string.Empty;
    }

    /// <summary>
    /// Index 0 (Unassigned) and -1 (no selection) both map to null.
    /// </summary>
    private static string? GetSelectedViewName(ComboBox combo) => combo.SelectedIndex > 0 ? combo.SelectedItem as string : null;

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        // Views are reloaded here, so store changes made after the rows were built reach the plan
        // builder.
        var assignments = _rows.Select(r => new ScreenCameraGroupAssignment(r.ScreenIndex, GetSelectedViewName(r.Combo))).ToList();
        var planResult = VideoWallSettingsPlanBuilder.BuildRequests(assignments, _viewStore.Load());
        var plan = _controller.Push(planResult.Requests);

        // Parts are joined with spaces: the placed count always, and the warnings only when their
        // counts are non-zero.
        var statusParts = new List<string> { string.Format(_locale.Get("videoWallSettingsWindow.appliedStatus"), plan.Placements.Count) };
        if (plan.Unplaced.Count > 0)
            statusParts.Add(string.Format(_locale.Get("videoWallSettingsWindow.unplacedWarning"), plan.Unplaced.Count));
        if (planResult.ScreensWithMissingView.Count > 0)
            statusParts.Add(string.Format(_locale.Get("videoWallSettingsWindow.missingViewWarning"), planResult.ScreensWithMissingView.Count));
        StatusText.Text = string.Join(" ", statusParts);
    }

    private void ClearAllButton_Click(object sender, RoutedEventArgs e)
    {
        // The controller is cleared first, then every combo is set back to Unassigned to match.
        _controller.ClearAll();
        foreach (var row in _rows)
            row.Combo.SelectedIndex = 0;
        StatusText.Text = _locale.Get("videoWallSettingsWindow.clearedStatus");
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private sealed record ScreenRow(int ScreenIndex, ComboBox Combo);
}
