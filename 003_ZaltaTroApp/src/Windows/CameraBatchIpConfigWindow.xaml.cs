/*
 * Lets the user choose cameras that have a saved credential and give each a new IPv4 address,
 * subnet mask and gateway, then returns only the rows that pass validation. Each candidate is
 * wrapped in a CameraBatchIpRowEditState that the DataGrid edits directly. A change to Selected or
 * NewIp on any row re-runs RevalidateAll over the whole batch, so every row's error text and the
 * summary line reflect the current state of all rows. Validation, sequential address filling and
 * the final filtering are delegated to CameraBatchIpPlanner. The Review/Apply button closes the
 * dialog with a result only when validation reports no issues and at least one row is selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Dialog for the camera batch IP configuration — 摄像头批量分配 IP.
/// Each row's edits are written straight into <see cref="CameraBatchIpRowEditState"/>, and
/// validation is recomputed off each row's <see cref="INotifyPropertyChanged"/>.
/// </summary>
public partial class CameraBatchIpConfigWindow : Window
{
    private readonly LocaleCatalog _locale;
    private readonly ObservableCollection<CameraBatchIpRowEditState> _rows;
    /// <summary>
    /// Local IPv4 addresses are enumerated once, on the first RevalidateAll call from the
    /// constructor, and reused for every later validation, so adapter changes made while the dialog
    /// is open are not seen.
    /// </summary>
    private readonly Lazy<IReadOnlyCollection<string>> _localHostIps = new(GetLocalIPv4Addresses);

    /// <summary>Populated only when <see cref="Window.DialogResult"/> is <c>true</c>. Holds only
    /// the rows that passed validation.</summary>
    public IReadOnlyList<BatchIpRow> ResultRows { get; private set; }

    public CameraBatchIpConfigWindow(LocaleCatalog locale, IReadOnlyList<(string DeviceId, string Name, string Mac, string CurrentIp, bool HasSavedCredential)> candidates)
    {
        InitializeComponent();
        _locale = locale;
        _rows = new ObservableCollection<CameraBatchIpRowEditState>(candidates.Select(c =>
        {
            var row = new CameraBatchIpRowEditState(c.DeviceId, c.Name, c.Mac, c.CurrentIp, c.HasSavedCredential, defaultSubmask: "255.255.255.0", defaultGateway: string.Empty);
            // Rows without a saved credential get a fixed notice; RevalidateAll skips them, so
            // this text is never overwritten.
            if (!c.HasSavedCredential)
            {
                row.ErrorText = _locale.Get("cameraBatchIpConfig.noCredentialSuffix");
            }
            row.PropertyChanged += Row_PropertyChanged;
            return row;
        }));
        RowsGrid.ItemsSource = _rows;
        UpdateDeviceCountText();
        // Runs once up front so the error column, summary line and button state are correct before
        // the first edit.
        RevalidateAll();
    }

    private void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // ErrorText changes are ignored here, which keeps RevalidateAll, which sets ErrorText,
        // from re-entering itself. Submask and Gateway edits are ignored too, so code that changes
        // them must call RevalidateAll itself, as ApplySharedButton_Click does.
        if (e.PropertyName is nameof(CameraBatchIpRowEditState.Selected) or nameof(CameraBatchIpRowEditState.NewIp))
        {
            UpdateDeviceCountText();
            RevalidateAll();
        }
    }

    private void UpdateDeviceCountText()
    {
        var selected = _rows.Count(r => r.Selected);
        // The localized format takes the total as {0} and the selected count as {1}; with 5 rows
        // of which 2 are ticked, the arguments are (5, 2).
        DeviceCountText.Text = string.Format(CultureInfo.InvariantCulture, _locale.Get("cameraBatchIpConfig.deviceCountLabel"), _rows.Count, selected);
    }

    /// <summary>Recomputes per-row validation text and the page-level validation summary
    /// line from the same <see cref="BatchIpRow"/> projection that <see cref="CameraBatchIpPlanner"/>
    /// validates. Rows without a saved credential keep their own <c>ErrorText</c>; they can
    /// never be selected, so they are never validated as targets.</summary>
    private void RevalidateAll()
    {
        // Every row is projected, selected or not, and the current IPs of all rows are passed
        // alongside.
        var batchRows = _rows.Select(r => r.ToBatchIpRow()).ToList();
        var currentIpInUse = _rows.Select(r => r.CurrentIp).ToList();
        var issues = CameraBatchIpPlanner.Validate(batchRows, currentIpInUse, _localHostIps.Value);

        foreach (var row in _rows)
        {
            if (!row.HasSavedCredential)
            {
                continue;
            }
            // Issues are matched to rows by DeviceId, and several messages for one device are
            // joined with "; ". A row with no issues has its ErrorText cleared to null.
            var rowIssues = issues.Where(i => i.DeviceId == row.DeviceId).ToList();
            row.ErrorText = rowIssues.Count == 0 ? null : string.Join("; ", rowIssues.Select(i => i.Message));
        }

        var issueCount = issues.Count;
        if (issueCount > 0)
        {
            ValidationSummaryText.Text = string.Format(CultureInfo.InvariantCulture, _locale.Get("cameraBatchIpConfig.validationSummary"), issueCount);
            ValidationSummaryText.Visibility = Visibility.Visible;
        }
        else
        {
            ValidationSummaryText.Visibility = Visibility.Collapsed;
        }

        // Any issue returned by Validate blocks the button, as does having no selected row.
        ReviewApplyButton.IsEnabled = issueCount == 0 && _rows.Any(r => r.Selected);
    }

    /// <summary>
    /// Collects every unicast IPv4 address on all adapters as strings, with no filter on adapter
    /// state, so loopback is included; IPv6 addresses are dropped. If the adapter query throws
    /// NetworkInformationException, an empty collection is passed to Validate instead.
    /// </summary>
    private static IReadOnlyCollection<string> GetLocalIPv4Addresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.ToString())
                .ToList();
        }
        catch (NetworkInformationException)
        {
            return [];
        }
    }

    private void AutoFillButton_Click(object sender, RoutedEventArgs e)
    {
        // Fills in the *selected* rows' New Local IP only, sequentially from the start IP,
        // in current row order, top to bottom.
        var selectedRows = _rows.Where(r => r.Selected).ToList();
        if (selectedRows.Count == 0)
        {
            return;
        }
        IReadOnlyList<string> newIps;
        try
        {
            // FillSequential gets the trimmed start address and the selected count. The i-th
            // selected row, in grid order, receives the i-th returned address. On error, the
            // message goes into the summary line, no row changes, and the next RevalidateAll
            // replaces it.
            newIps = CameraBatchIpPlanner.FillSequential(StartIpBox.Text.Trim(), selectedRows.Count);
        }
        catch (SequentialFillOverflowException ex)
        {
            ValidationSummaryText.Text = ex.Message;
            ValidationSummaryText.Visibility = Visibility.Visible;
            return;
        }
        catch (ArgumentException ex)
        {
            ValidationSummaryText.Text = ex.Message;
            ValidationSummaryText.Visibility = Visibility.Visible;
            return;
        }
        for (var i = 0; i < selectedRows.Count; i++)
        {
            // Each assignment that changes NewIp already triggers Row_PropertyChanged and a full
            // revalidation; the call after the loop also covers the case where no value changed.
            selectedRows[i].NewIp = newIps[i];
        }
        RevalidateAll();
    }

    private void ApplySharedButton_Click(object sender, RoutedEventArgs e)
    {
        // The shared values are written as entered to every row, including unselected rows and
        // rows without a credential; no format check happens here.
        var submask = SharedSubmaskBox.Text.Trim();
        var gateway = SharedGatewayBox.Text.Trim();
        foreach (var row in _rows)
        {
            row.Submask = submask;
            row.Gateway = gateway;
        }
        // Needed because Row_PropertyChanged does not react to Submask or Gateway changes.
        RevalidateAll();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ReviewApplyButton_Click(object sender, RoutedEventArgs e)
    {
        // Commit any in-progress cell edit (e.g. typed-but-not-Tab-out "New Local IP") first
        // so the confirm-step snapshot matches what the user actually sees.
        RowsGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        // Revalidating after the commit lets the button state decide: if issues remain or nothing
        // is selected, the dialog stays open.
        RevalidateAll();
        if (!ReviewApplyButton.IsEnabled)
        {
            return;
        }
        var batchRows = _rows.Select(r => r.ToBatchIpRow()).ToList();
        var issues = CameraBatchIpPlanner.Validate(batchRows, _rows.Select(r => r.CurrentIp).ToList(), _localHostIps.Value);
        // ResultRows is built from the same snapshot this Validate call checked, narrowed by
        // PassingRows.
        ResultRows = CameraBatchIpPlanner.PassingRows(batchRows, issues);
        DialogResult = true;
        Close();
    }
}

/// <summary>Per-row edit state for <see cref="CameraBatchIpConfigWindow"/>'s DataGrid. Edits
/// are written straight into this object by the DataGrid, and the window-level
/// recomputation (<c>RevalidateAll</c>) is driven off <see cref="INotifyPropertyChanged"/>.
/// <see cref="ToBatchIpRow"/> projects a snapshot for the <see cref="CameraBatchIpPlanner"/>
/// helpers.</summary>
internal sealed class CameraBatchIpRowEditState : INotifyPropertyChanged
{
    public string DeviceId { get; }
    public string Name { get; }
    public string Mac { get; }
    public string CurrentIp { get; }
    public bool HasSavedCredential { get; }

    private bool _selected;
    public bool Selected
    {
        get => _selected;
        set
        {
            // A row without a saved credential ignores any attempt to select it, so it can never
            // become a target whatever the grid sends.
            if (!HasSavedCredential)
            {
                return;
            }
            // An unchanged value raises no event, avoiding a needless recount and revalidation.
            if (_selected == value)
            {
                return;
            }
            _selected = value;
            OnPropertyChanged();
        }
    }

    private string _newIp = string.Empty;
    public string NewIp
    {
        get => _newIp;
        set
        {
            if (_newIp == value)
            {
                return;
            }
            _newIp = value;
            OnPropertyChanged();
        }
    }

    private string _submask;
    public string Submask
    {
        get => _submask;
        set
        {
            // Unlike Selected and NewIp, this setter raises PropertyChanged even when the value is
            // unchanged.
            _submask = value;
            OnPropertyChanged();
        }
    }

    private string _gateway;
    public string Gateway
    {
        get => _gateway;
        set
        {
            _gateway = value;
            OnPropertyChanged();
        }
    }

    private string? _errorText;
    public string? ErrorText
    {
        get => _errorText;
        set
        {
            _errorText = value;
            OnPropertyChanged();
        }
    }

    public CameraBatchIpRowEditState(string deviceId, string name, string mac, string currentIp, bool hasSavedCredential,
        string defaultSubmask, string defaultGateway)
    {
        DeviceId = deviceId;
        Name = name;
        Mac = mac;
        CurrentIp = currentIp;
        HasSavedCredential = hasSavedCredential;
        _submask = defaultSubmask;
        _gateway = defaultGateway;
        // NewIp starts as the current address, so an untouched row proposes keeping its IP.
        _newIp = currentIp;
    }

    /// <summary>
    /// Selected is always false here for rows without a credential, because its setter refuses
    /// them.
    /// </summary>
    public BatchIpRow ToBatchIpRow() => new(DeviceId, Name, Mac, CurrentIp, Selected, NewIp, Submask, Gateway);

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
