/*
 * Shows and edits one smart rule for a single NVR channel. The window loads the rule when it opens
 * and again whenever a different rule name is picked. LoadRuleAsync fetches the rule through
 * INvrClient and turns its areas into editable rows. A version counter drops responses that arrive
 * after a newer load has started. User changes to a row's controls mark that row dirty, and Save
 * sends the enabled flag plus only the dirty rows, closing the window on success.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

public partial class NvrSmartRuleWindow : Window
{
    private readonly INvrClient _nvrClient;
    private readonly LocaleCatalog _locale;
    private readonly int _nvrId;
    private readonly int _channelId;
    /// <summary>
    /// Stays true while area rows are bound, so change events fired by the initial values are not
    /// taken as user edits.
    /// </summary>
    private bool _isLoadingAreas;
    /// <summary>
    /// Each load takes the next number; a load whose number is no longer current is ignored. For
    /// example, load A gets 1 and load B gets 2, so if A finishes after B starts, 1 != 2 and A's
    /// result is dropped.
    /// </summary>
    private int _loadVersion;

    public NvrSmartRuleWindow(
        INvrClient nvrClient,
        LocaleCatalog locale,
        int nvrId,
        int channelId,
        string channelLabel)
    {
        InitializeComponent();
        _nvrClient  = nvrClient;
        _locale     = locale;
        _nvrId      = nvrId;
        _channelId  = channelId;

        ChannelLabelText.Text = channelLabel;

        RuleNameCombo.ItemsSource = NvrClient.ValidSmartRuleNames;
        RuleNameCombo.SelectedIndex = 0;

        // Starts the first load once the window is shown, for the rule selected just above.
        Loaded += (_, _) => _ = LoadRuleAsync((string)RuleNameCombo.SelectedItem);
    }

    public void PreselectRule(string ruleName)
    {
        // Names outside ValidSmartRuleNames are ignored, and the current selection is kept.
        if (System.Linq.Enumerable.Contains(NvrClient.ValidSmartRuleNames, ruleName))
            RuleNameCombo.SelectedItem = ruleName;
    }

    private async void RuleNameCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (RuleNameCombo.SelectedItem is string ruleName)
            await LoadRuleAsync(ruleName);
    }

    private async Task LoadRuleAsync(string ruleName)
    {
        var version = ++_loadVersion;
        // Clears the previous rule's error and areas and locks editing until the new rule arrives.
        ErrorText.Visibility = Visibility.Collapsed;
        AreasPanel.ItemsSource = null;
        AreasHeader.Visibility = Visibility.Collapsed;
        EnabledCheckBox.IsEnabled = false;
        SaveButton.IsEnabled = false;
        try
        {
            LoadingPanel.Visibility = Visibility.Visible;
            var rule = await _nvrClient.GetSmartRuleAsync(_nvrId, _channelId, ruleName);
            // A newer load has started since this request was sent, so this result must not
            // overwrite it.
            if (version != _loadVersion) return;

            // An unsupported rule stays read-only, and a rule with no Enabled value shows as
            // unchecked.
            EnabledCheckBox.IsEnabled = !rule.Unsupported;
            SaveButton.IsEnabled = !rule.Unsupported;
            EnabledCheckBox.IsChecked = rule.Enabled ?? false;

            if (rule.Unsupported)
            {
                SaveButton.IsEnabled = false;
                ShowError(_locale.Get("nvrTab.smartRuleUnsupported"));
            }

            if (rule.Areas.Count > 0)
            {
                AreasHeader.Visibility = Visibility.Visible;
                _isLoadingAreas = true;
                try
                {
                    AreasPanel.ItemsSource = rule.Areas
                        .Select((a, index) => SmartRuleAreaEdit.FromArea(a, index, _locale))
                        .ToList();
                }
                finally
                {
                    _isLoadingAreas = false;
                }
            }
        }
        catch (NvrException ex)
        {
            // Errors from a superseded load are dropped so they don't hide the newer load's
            // result.
            if (version != _loadVersion) return;
            EnabledCheckBox.IsEnabled = false;
            SaveButton.IsEnabled = false;
            ShowError(string.Format(_locale.Get("nvrTab.smartRuleLoadFailed"), ex.Message));
        }
        finally
        {
            // Only the newest load hides the spinner; an older load finishing must not hide it
            // while a newer one is still pending.
            if (version == _loadVersion)
                LoadingPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SaveButton.IsEnabled = false;
            // When the rule had no areas, ItemsSource is null and null is sent. When areas exist
            // but none were edited, an empty list is sent.
            var editedAreas = (AreasPanel.ItemsSource as IEnumerable<SmartRuleAreaEdit>)
                ?.Where(a => a.Dirty)
                .Select(a => a.ToArea())
                .ToList();
            await _nvrClient.SetSmartRuleAsync(
                _nvrId,
                _channelId,
                (string)RuleNameCombo.SelectedItem,
                EnabledCheckBox.IsChecked ?? false,
                editedAreas);
            Close();
        }
        catch (NvrException ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            // Re-enables Save after a failed attempt so the user can retry.
            SaveButton.IsEnabled = true;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();

    // Gets set when any slider or checkbox inside an area row is changed by the user.
    private void AreaField_Changed(object sender, RoutedEventArgs e) => MarkDirty(sender);
    private void AreaSliderField_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => MarkDirty(sender);

    private void MarkDirty(object sender)
    {
        if (_isLoadingAreas) return; // don't flag areas as dirty when we're still populating the form
        // Each row's controls carry the row as their DataContext; a sender bound to anything else
        // changes nothing.
        if (sender is FrameworkElement fe && fe.DataContext is SmartRuleAreaEdit area)
            area.Dirty = true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private sealed partial class SmartRuleAreaEdit
    {
        /// <summary>
        /// The area id from the NVR, returned unchanged by ToArea so the saved values reach the
        /// same area.
        /// </summary>
        public int Id { get; set; }
        public string ZoneLabel { get; set; } = string.Empty;
        public bool Enabled { get; set; }
        public bool Dirty { get; set; }

        public bool HasSensitivity { get; set; }
        public double Sensitivity { get; set; }
        public bool HasPercentage { get; set; }
        public double Percentage { get; set; }
        public bool HasTimeThreshold { get; set; }
        public double TimeThreshold { get; set; }

        /// <summary>
        /// One editable row per zone, numbered from 1 in the order the NVR lists them; a field the
        /// rule lacks is hidden and starts at 0.
        /// </summary>
        public static SmartRuleAreaEdit FromArea(NvrSmartRuleArea area, int index, LocaleCatalog locale) => new()
        {
            Id = area.Id,
            ZoneLabel = $"{locale.Get("nvrTab.smartRuleZone")} {index + 1}",
            Enabled = area.Enabled,
            HasSensitivity = area.Sensitivity.HasValue,
            Sensitivity = area.Sensitivity ?? 0,
            HasPercentage = area.Percentage.HasValue,
            Percentage = area.Percentage ?? 0,
            HasTimeThreshold = area.TimeThreshold.HasValue,
            TimeThreshold = area.TimeThreshold ?? 0,
        };

        /// <summary>
        /// Slider values are truncated to int, so 42.7 is sent as 42. A field the rule lacked goes
        /// back as null, keeping it absent.
        /// </summary>
        public NvrSmartRuleArea ToArea() => new(
            Id,
            Enabled,
            HasSensitivity ? (int)Sensitivity : null,
            HasPercentage ? (int)Percentage : null,
            HasTimeThreshold ? (int)TimeThreshold : null);
    }
}
