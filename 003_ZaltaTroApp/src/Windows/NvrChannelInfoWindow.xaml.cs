/*
 * Shows read-only details about one recorder channel and opens modal dialogs for configuring it.
 * On load it requests device info, smart-rule capabilities and alarm capabilities together. It
 * then awaits each request in turn and fills the info rows and capability lists from whatever
 * succeeded, reporting failures in the status line. Capability names are made readable by
 * FormatRuleLabel. Click handlers open child windows owned by this one, passing the same client,
 * locale and channel identifiers.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

public partial class NvrChannelInfoWindow : Window
{
    private readonly INvrClient _nvrClient;
    private readonly LocaleCatalog _locale;
    private readonly int _nvrId;
    private readonly int _channelId;
    private readonly string _channelLabel;

    public NvrChannelInfoWindow(INvrClient nvrClient, LocaleCatalog locale, int nvrId, int channelId, string channelLabel)
    {
        InitializeComponent();
        _nvrClient = nvrClient;
        _locale = locale;
        _nvrId = nvrId;
        _channelId = channelId;
        _channelLabel = channelLabel;
        // The label fills placeholder 0 and the channel number fills placeholder 1. This finished
        // title is later passed to the smart-rule and alarm windows, while the channel-source
        // window gets the raw label.
        TitleText.Text = string.Format(_locale.Get("nvrChannelInfo.title"), channelLabel, channelId);
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        StatusText.Text = _locale.Get("nvrChannelInfo.loading");

        // All three requests are started before any await, so they run concurrently. A failure in
        // one does not stop the other two from being read.
        var deviceInfoTask = _nvrClient.GetChannelDeviceInfoAsync(_nvrId, _channelId);
        var smartTask = _nvrClient.GetSmartCapabilitiesAsync(_nvrId, _channelId);
        var alarmTask = _nvrClient.GetAlarmCapabilitiesAsync(_nvrId, _channelId);

        var errors = new List<string>();
        NvrChannelDeviceInfo? info = null;
        IReadOnlyList<NvrSmartCapability> smartCaps = Array.Empty<NvrSmartCapability>();
        IReadOnlyList<NvrAlarmCapability> alarmCaps = Array.Empty<NvrAlarmCapability>();

        // Only NvrException, HttpRequestException and TaskCanceledException are collected as
        // partial-load errors. Any other exception type is not caught here.
        try { info = await deviceInfoTask; }
        catch (Exception ex) when (ex is NvrException or HttpRequestException or TaskCanceledException) { errors.Add(ex.Message); }
        try { smartCaps = await smartTask; }
        catch (Exception ex) when (ex is NvrException or HttpRequestException or TaskCanceledException) { errors.Add(ex.Message); }
        try { alarmCaps = await alarmTask; }
        catch (Exception ex) when (ex is NvrException or HttpRequestException or TaskCanceledException) { errors.Add(ex.Message); }

        // The rows are built even when the device-info request failed. In that case info is null
        // and every row shows the dash placeholder from Row.
        InfoPanel.ItemsSource = new[]
        {
            Row("deviceName", info?.DeviceName),
            Row("model", info?.Model),
            Row("serialNumber", info?.SerialNumber),
            Row("firmwareVersion", info?.FirmwareVersion),
            Row("manufacturer", info?.Manufacturer),
            Row("macAddress", info?.Mac)
        };

        // The unformatted rule name is kept beside the label, because the protocol name is what
        // the smart-rule window must preselect.
        var smartRows = smartCaps.Select(c => new SmartCapRow(
            c.RuleName,
            FormatRuleLabel(c.RuleName),
            string.Format(_locale.Get("nvrChannelInfo.clickToConfigure"), FormatRuleLabel(c.RuleName)))).ToList();
        SmartCapsPanel.ItemsSource = smartRows;
        // The header and hint are collapsed together when no smart rules came back, including when
        // that request failed.
        SmartCapsHeader.Visibility = smartRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SmartCapsHint.Visibility = smartRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        var alarmRows = alarmCaps.Select(c => FormatRuleLabel(c.CapabilityName)).ToList();
        AlarmCapsPanel.ItemsSource = alarmRows;
        AlarmCapsHeader.Visibility = alarmRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        var hasAnyCaps = smartRows.Count > 0 || alarmRows.Count > 0;
        // The no-capabilities text appears only when both lists are empty, so it also shows when
        // both capability requests failed.
        NoCapsText.Visibility = hasAnyCaps ? Visibility.Collapsed : Visibility.Visible;

        // On success the status shows the local time of loading. Otherwise it shows every
        // collected error message, joined with "; ".
        StatusText.Text = errors.Count == 0
            ? string.Format(_locale.Get("nvrChannelInfo.loadedAt"), DateTime.Now.ToShortTimeString())
            : string.Format(_locale.Get("nvrChannelInfo.partialLoad"), string.Join("; ", errors));
    }

    /// <summary>Strips the protocol's <c>Detection</c> suffix and inserts spaces before capitals
    /// so rule names match how users would write them (<c>FieldDetection</c> → <c>Field</c>,
    /// <c>FaceCaptureDetection</c> → <c>Face Capture</c>). Falls back to the raw name when
    /// nothing is left.</summary>
    private static string FormatRuleLabel(string ruleName)
    {
        var core = ruleName.EndsWith("Detection", StringComparison.Ordinal)
            ? ruleName[..^"Detection".Length]
            : ruleName;
        var sb = new System.Text.StringBuilder();
        // Every capital except the first gets a space before it, so consecutive capitals are split
        // one by one. For example, "ABC" becomes "A B C".
        foreach (var c in core)
        {
            if (char.IsUpper(c) && sb.Length > 0)
            {
                sb.Append(' ');
            }
            sb.Append(c);
        }
        var formatted = sb.ToString().Trim();
        return formatted.Length > 0 ? formatted : ruleName;
    }

    private void SmartCapTag_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks whose sender is not a FrameworkElement carrying a string Tag are ignored. The Tag
        // value is what PreselectRule receives.
        if ((sender as FrameworkElement)?.Tag is not string ruleName) return;
        var window = new NvrSmartRuleWindow(_nvrClient, _locale, _nvrId, _channelId, TitleText.Text)
        {
            Owner = this
        };
        window.PreselectRule(ruleName);
        // ShowDialog blocks until the child window closes, and setting Owner keeps that window
        // tied to this one.
        window.ShowDialog();
    }

    private void AlarmInfoTag_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        new NvrAlarmInfoWindow(_nvrClient, _locale, _nvrId, _channelId, TitleText.Text)
        {
            Owner = this
        }.ShowDialog();
    }

    private void ChannelSourceTag_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        new NvrChannelSourceWindow(_nvrClient, _locale, _nvrId, _channelId, _channelLabel)
        {
            Owner = this
        }.ShowDialog();
    }

    /// <summary>
    /// The label key is prefixed with "nvrChannelInfo.", so "model" looks up
    /// "nvrChannelInfo.model". A null value shows as "—".
    /// </summary>
    private KeyValueRow Row(string labelKey, string? value) =>
        new(_locale.Get($"nvrChannelInfo.{labelKey}"), value ?? "—");

    public sealed record KeyValueRow(string Label, string Value);
    public sealed record SmartCapRow(string RuleName, string Label, string ClickHint);

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
