/*
 * Lists every ONU from the paged device list with its currently assigned service profile, and lets
 * the operator assign a profile through a small dialog built in code. RefreshAsync loads all
 * device pages and the profile catalogue, then queries each ONU's current profile in parallel and
 * binds the resulting rows; the stored catalogue is what the picker offers. An assignment needs a
 * picked profile plus a typed confirmation, reports whether the change reached the OLT, then
 * reloads the grid. A second row button opens a power trend window for that ONU.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core;
using ZaltaTro.Core.Fiber;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Async;
using ZaltaTro.App.Controls;
using ZaltaTro.App.Windows;

namespace ZaltaTro.App.Tabs;

public partial class OnuAssignmentsTab : UserControl
{
    private readonly IOnuAssignmentClient _onuAssignmentClient;
    private readonly IDeviceListClient _deviceListClient;
    private readonly FenvoRixApiClient _api;
    private readonly ZaltaTro.Core.Localization.LocaleCatalog _locale;
    /// <summary>
    /// Rows bound to the grid after the last refresh; the list is replaced as a whole rather than
    /// edited.
    /// </summary>
    private List<OnuRowViewModel> _onuRows = new List<OnuRowViewModel>();
    /// <summary>
    /// Profile catalogue from the last refresh, used as the picker's items; empty until a refresh
    /// has loaded it.
    /// </summary>
    private List<OnuServiceProfile> _availableProfiles = new List<OnuServiceProfile>();
    private readonly TabLoadGuard _loadGuard = new TabLoadGuard();

    public OnuAssignmentsTab(
        IOnuAssignmentClient onuAssignmentClient,
        IDeviceListClient deviceListClient,
        FenvoRixApiClient api,
        ZaltaTro.Core.Localization.LocaleCatalog locale)
    {
        InitializeComponent();
        _onuAssignmentClient = onuAssignmentClient;
        _deviceListClient = deviceListClient;
        _api = api;
        _locale = locale;
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async Task RefreshAsync(System.Threading.CancellationToken token)
    {
        try
        {
            StatusText.Text = "Loading...";

            // Fetch onts and profiles in parallel
            var devicesTask = _deviceListClient.GetDevicesAsync(1, 100);
            var profilesTask = _onuAssignmentClient.GetProfilesAsync();

            var devices = (await devicesTask).ToList();
            var lastPageCount = devices.Count;
            // Paging continues while the previous page came back full at 100 items. With 250
            // devices, pages 1 and 2 hold 100 each and page 3 holds 50, which ends the loop. With
            // exactly 200, page 3 returns 0 items and ends it. A cancelled token also stops paging
            // early.
            for (var page = 2; lastPageCount == 100 && !token.IsCancellationRequested; page++)
            {
                var nextPage = (await _deviceListClient.GetDevicesAsync(page, 100)).ToList();
                devices.AddRange(nextPage);
                lastPageCount = nextPage.Count;
            }
            // Awaited only after all device pages are in, so a failure of the profile request
            // surfaces here and skips the row building.
            var profiles = await profilesTask;
            _availableProfiles = profiles.ToList();

            // Fetch current profile for each onu in parallel
            var onus = devices.Where(d => d.DeviceType?.Equals("onu", StringComparison.OrdinalIgnoreCase) ?? false).ToList();
            // All per-ONU lookups start together, and Task.WhenAll returns the rows in the same
            // order as the onus list.
            var rows = await Task.WhenAll(onus.Select(async onu =>
            {
                OnuCurrentProfile? currentProfile = null;
                // ONUs without a serial skip the lookup, and any lookup failure is swallowed. One
                // unreachable ONU therefore still yields a row showing "— none —" with the assign
                // label instead of failing the whole refresh.
                if (!string.IsNullOrEmpty(onu.Sn))
                {
                    try
                    {
                        currentProfile = await _onuAssignmentClient.GetCurrentProfileAsync(onu.Sn);
                    }
                    catch
                    {
                        // Keep current profile null
                    }
                }

                return new OnuRowViewModel
                {
                    DeviceId = onu.Id,
                    SerialNumber = onu.Sn ?? "—",
                    Mac = onu.Mac,
                    OltName = onu.Name,
                    Status = onu.Status,
                    CurrentProfileName = currentProfile?.Profile?.Name ?? "— none —",
                    CurrentProfileId = currentProfile?.Profile?.Id,
                    ButtonLabel = currentProfile?.Profile != null ? _locale.Get("onuAssignmentsTab.reassign") : _locale.Get("onuAssignmentsTab.assign")
                };
            }));

            _onuRows = rows.ToList();

            if (token.IsCancellationRequested)
                return;

            OnusGrid.ItemsSource = _onuRows;
            StatusText.Text = $"Last updated: {System.DateTime.Now:t}";
        }
        catch (OnuAssignmentException ex)
        {
            if (token.IsCancellationRequested)
                return;
            StatusText.Text = "Failed to load ONU assignments: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested)
                return;
            StatusText.Text = $"Offline -- showing last known data ({System.DateTime.Now:t})";
        }
    }

    private void OnusGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection-changed is informational
    }

    private async void AssignButton_Click(object sender, RoutedEventArgs e)
    {
        // Every row's button shares this handler; the row comes from the button's DataContext, and
        // any other sender is ignored.
        if (sender is not Button btn || btn.DataContext is not OnuRowViewModel row)
            return;

        // Show the profile picker dialog
        var picker = new Window
        {
            Title = "Assign Profile",
            Width = 400,
            Height = 250,
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var stack = new StackPanel
        {
            Margin = new Thickness(16)
        };

        stack.Children.Add(new TextBlock
        {
            Text = "ONU " + row.SerialNumber,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 12)
        });

        stack.Children.Add(new TextBlock
        {
            Text = "Profile:",
            Margin = new Thickness(0, 0, 0, 4)
        });

        // With SelectedValuePath set to Id, setting SelectedValue to the row's current profile id
        // preselects the assigned profile; for an ONU with no profile the combo starts empty.
        var combo = new ComboBox
        {
            Name = "ProfileComboBox",
            DisplayMemberPath = "Name",
            SelectedValuePath = "Id",
            ItemsSource = _availableProfiles,
            SelectedValue = row.CurrentProfileId,
            Margin = new Thickness(0, 0, 0, 16)
        };
        stack.Children.Add(combo);

        var buttonBar = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // IsCancel lets Escape or this button close the dialog with a false result, so ShowDialog
        // does not return true and nothing is assigned.
        var cancelBtn = new Button
        {
            Content = "Cancel",
            Width = 80,
            Margin = new Thickness(0, 0, 8, 0),
            IsCancel = true
        };
        buttonBar.Children.Add(cancelBtn);

        var okBtn = new Button
        {
            Content = "Assign",
            Width = 80,
            IsDefault = true,
            Name = "OkButton"
        };
        buttonBar.Children.Add(okBtn);

        stack.Children.Add(buttonBar);

        picker.Content = stack;

        // Wire up the OK button
        var okButton = ((StackPanel)stack.Children[3]).Children[1] as Button;
        // Index 3 of the outer stack is the button bar, after the two labels and the combo. Index
        // 1 inside the bar is the Assign button, so this reaches okBtn. Setting DialogResult to
        // true closes the modal window.
        okButton!.Click += (_, _) => { picker.DialogResult = true; };

        // Show and wait
        if (picker.ShowDialog() != true)
            return;
        // Only an int id counts as a choice; closing with no profile selected leaves the ONU
        // unchanged.
        if (combo.SelectedValue is not int newProfileId)
            return;

        // Confirm
        if (!ConfirmationDialog.AskTyped(Window.GetWindow(this), "Assign ONU Profile",
            $"Assign profile to ONU \"{row.SerialNumber}\"? This changes what internet/IPTV/VoIP service level this customer's connection gets -- a live, customer-facing service change.\n\nType the ONU's serial number to confirm.", row.SerialNumber))
            return;

        try
        {
            // The assignment is keyed by serial number, not device id. Pushed tells whether the
            // OLT received the change, and OltSn may be null in the unpushed case, hence the dash
            // fallback.
            var result = await _onuAssignmentClient.AssignProfileAsync(newProfileId, row.SerialNumber);
            if (result.Pushed)
            {
                StatusText.Text = $"Profile assigned and pushed to OLT {result.OltSn} at {System.DateTime.Now:t}.";
            }
            else
            {
                StatusText.Text = $"Profile assigned (saved to DB) but NOT pushed to OLT {result.OltSn ?? "—"} (MQTT push is not wired up yet) at {System.DateTime.Now:t}.";
            }

            // Refresh
            await RefreshAsync(_loadGuard.BeginLoad());
        }
        catch (OnuAssignmentException ex)
        {
            StatusText.Text = "Failed to assign profile: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            StatusText.Text = "Offline -- assignment failed.";
        }
    }

    private void PowerTrendButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.DataContext is not OnuRowViewModel row)
            return;

        // Each click opens a separate non-modal window, owned by this tab's window, for the row's
        // MAC and serial.
        var trendWindow = new OnuPowerTrendWindow(_api, row.Mac, row.SerialNumber)
        {
            Owner = Window.GetWindow(this)
        };
        trendWindow.Show();
    }

    /// <summary>
    /// Display row for one ONU, rebuilt with init-only values on every refresh. SerialNumber holds
    /// "—" when the device has no serial. ButtonLabel is the localized assign or reassign text,
    /// chosen by whether a current profile exists.
    /// </summary>
    private class OnuRowViewModel
    {
        public int DeviceId { get; init; }
        public string SerialNumber { get; init; } = string.Empty;
        public string Mac { get; init; } = string.Empty;
        public string OltName { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public string CurrentProfileName { get; init; } = string.Empty;
        public int? CurrentProfileId { get; init; }
        public string ButtonLabel { get; init; } = string.Empty;
    }
}
