/*
 * Lists either the PTZ presets or the PTZ patrols of one NVR channel, as chosen by the isPatrols
 * constructor argument, which also decides which buttons are visible. The list is fetched on load
 * and again after a new preset is saved. Goto, start and stop act on the selected item and ask for
 * confirmation first. NvrException messages are shown inline. A new preset's number is derived
 * from the list that is currently bound.
 */
using System.Windows;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

public partial class NvrPtzListWindow : Window
{
    private readonly INvrClient _nvrClient;
    private readonly LocaleCatalog _locale;
    private readonly int _nvrId;
    private readonly int _channelId;
    private readonly string _channelLabel;
    /// <summary>
    /// This flag is fixed for the window's lifetime and selects both the client call used to load
    /// the list and the set of visible controls.
    /// </summary>
    private readonly bool _isPatrols;

    public NvrPtzListWindow(
        INvrClient nvrClient,
        LocaleCatalog locale,
        int nvrId,
        int channelId,
        string channelLabel,
        bool isPatrols)
    {
        InitializeComponent();
        _nvrClient = nvrClient;
        _locale = locale;
        _nvrId = nvrId;
        _channelId = channelId;
        _channelLabel = channelLabel;
        _isPatrols = isPatrols;
        TitleText.Text = isPatrols ? _locale.Get("nvrTab.ptzPatrolsList") : _locale.Get("nvrTab.ptzPresetsList");

        // Preset mode shows preset creation and goto, while patrol mode shows start and stop
        // instead.
        NewPresetPanel.Visibility = isPatrols ? Visibility.Collapsed : Visibility.Visible;
        GotoButton.Visibility = isPatrols ? Visibility.Collapsed : Visibility.Visible;
        StartButton.Visibility = isPatrols ? Visibility.Visible : Visibility.Collapsed;
        StopButton.Visibility = isPatrols ? Visibility.Visible : Visibility.Collapsed;

        Loaded += NvrPtzListWindow_Loaded;
    }

    private async void NvrPtzListWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await ReloadListAsync();
    }

    private async Task ReloadListAsync()
    {
        try
        {
            // Hiding earlier error and empty messages first keeps a stale state from staying
            // visible after a successful reload.
            ErrorText.Visibility = Visibility.Collapsed;
            EmptyText.Visibility = Visibility.Collapsed;
            LoadingPanel.Visibility = Visibility.Visible;

            IReadOnlyList<NvrPtzListItem> items = _isPatrols
                ? await _nvrClient.GetPtzPatrolsAsync(_nvrId, _channelId)
                : await _nvrClient.GetPtzPresetsAsync(_nvrId, _channelId);
            // The result is bound before the empty check, so an empty result replaces any items
            // shown before. SaveNewPresetButton_Click reads this ItemsSource back to pick the next
            // preset number.
            ItemsList.ItemsSource = items;
            if (items.Count == 0)
            {
                EmptyText.Text = _locale.Get(_isPatrols ? "nvrTab.noPatrols" : "nvrTab.noPresets");
                EmptyText.Visibility = Visibility.Visible;
            }
        }
        catch (NvrException ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
        }
    }

    private async void GotoButton_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, the handler returns silently without prompting.
        if (ItemsList.SelectedItem is not NvrPtzListItem item) return;
        if (!ConfirmationDialog.Ask(this, "Confirm PTZ preset goto",
            $"Move camera \"{_channelLabel}\" to preset {item.Id}{(item.Name is null ? "" : " (" + item.Name + ")")} now? This physically repositions the camera."))
        {
            return;
        }

        try
        {
            // This runs only after the user confirms; a failure shows the error and leaves the
            // list unchanged.
            await _nvrClient.PtzGotoPresetAsync(_nvrId, _channelId, item.Id);
        }
        catch (NvrException ex)
        {
            ShowError(ex.Message);
        }
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsList.SelectedItem is not NvrPtzListItem item) return;
        if (!ConfirmationDialog.Ask(this, "Confirm PTZ patrol start",
            $"Start patrol {item.Id} on camera \"{_channelLabel}\" now? The camera will move continuously through the patrol's preset sequence until stopped."))
        {
            return;
        }

        try
        {
            await _nvrClient.StartPatrolAsync(_nvrId, _channelId, item.Id);
        }
        catch (NvrException ex)
        {
            ShowError(ex.Message);
        }
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsList.SelectedItem is not NvrPtzListItem item) return;
        if (!ConfirmationDialog.Ask(this, "Confirm PTZ patrol stop",
            $"Stop patrol {item.Id} on camera \"{_channelLabel}\" now?"))
        {
            return;
        }

        try
        {
            await _nvrClient.StopPatrolAsync(_nvrId, _channelId, item.Id);
        }
        catch (NvrException ex)
        {
            ShowError(ex.Message);
        }
    }

    private async void SaveNewPresetButton_Click(object sender, RoutedEventArgs e)
    {
        string name = NewPresetNameBox.Text.Trim();
        // Choose the next unused preset number above the highest id currently in the list, rather
        // than clobbering preset 1 if the list is already populated.
        int nextId = 1;
        // For example, with presets 1, 2 and 5 bound, nextId becomes 6. With an empty list, or
        // none bound because loading failed, nextId stays 1.
        if (ItemsList.ItemsSource is IReadOnlyList<NvrPtzListItem> existing && existing.Count > 0)
        {
            nextId = existing.Max(i => i.Id) + 1;
        }

        try
        {
            await _nvrClient.SavePtzPresetAsync(_nvrId, _channelId, nextId,
                string.IsNullOrEmpty(name) ? $"Preset {nextId}" : name);
            NewPresetNameBox.Text = "";
            // The name box is cleared only after a successful save. The list is then refetched
            // from the device so the new preset appears with its stored name.
            await ReloadListAsync();
        }
        catch (NvrException ex)
        {
            ShowError(ex.Message);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
