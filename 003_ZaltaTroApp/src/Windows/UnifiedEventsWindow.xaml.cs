/*
 * Queries a unified event service and shows the results in a grid. The query uses the device and
 * type filter text, the AI, alarm and local source checkboxes, and a look-back window in hours.
 * Every trigger (window load, the Query button, Enter in a filter box) goes through RunQueryAsync.
 * That method runs at most one query at a time and drops results whose token is stale. The status
 * line shows the event count and any per-source errors.
 */
using System.Windows;
using System.Windows.Input;
using ZaltaTro.App.Localization;
using ZaltaTro.Core.Events;

namespace ZaltaTro.App.Windows;

public partial class UnifiedEventsWindow : Window
{
    /// <summary>
    /// Set while a query is in flight; a trigger that arrives during that time returns at once and
    /// is not queued.
    /// </summary>
    private bool _queryRunning;
    /// <summary>
    /// Incremented for each started query; a result is applied only if the token captured before
    /// the await still matches.
    /// </summary>
    private int _queryToken;

    public UnifiedEventsWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await RunQueryAsync();
    }

    private async void QueryButton_Click(object sender, RoutedEventArgs e) => await RunQueryAsync();

    private async void FilterBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            await RunQueryAsync();
    }

    private async Task RunQueryAsync()
    {
        var queryService = UnifiedEventServices.Service;
        // Checked before the running flag is set, so with no service the button stays enabled and
        // only the status text changes.
        if (queryService == null)
        {
            StatusText.Text = L("unifiedEvents.serviceUnavailable");
            return;
        }

        if (_queryRunning)
            return;
        _queryRunning = true;
        QueryButton.IsEnabled = false;
        var token = ++_queryToken;
        try
        {
            // The selected item's Tag string is parsed with invariant culture; no selection, a
            // non-string Tag or unparsable text fall back to 24. For example, Tag "168" sets the
            // start to UtcNow minus 168 hours.
            var hoursBack = double.TryParse((HoursCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string,
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture,
                out var parsedHours) ? parsedHours : 24;
            var filter = new UnifiedEventFilter(DeviceFilterBox.Text, TypeFilterBox.Text, DateTime.UtcNow.AddHours(-hoursBack));
            var result = await queryService.QueryAsync(filter,
                SourceAiCheck.IsChecked == true, SourceAlarmCheck.IsChecked == true, SourceLocalCheck.IsChecked == true,
                hoursBack, 200);
            if (token != _queryToken)
                return;   // a newer query was issued while this one was awaiting
            // Wraps each event in an EventRow so the grid binds to preformatted text properties.
            EventsGrid.ItemsSource = result.Events.Select(e => new EventRow(e)).ToList();
            var status = string.Format(L("unifiedEvents.countStatus"), result.Events.Count);
            // Per-source errors are appended after a dash and joined with semicolons, so partial
            // results still show with their failures.
            if (result.SourceErrors.Count > 0)
                status += " — " + string.Format(L("unifiedEvents.sourceErrorsStatus"), string.Join("; ", result.SourceErrors));
            StatusText.Text = status;
        }
        finally
        {
            // Runs even when QueryAsync throws, so the flag and the button are never left locked.
            _queryRunning = false;
            QueryButton.IsEnabled = true;
        }
    }

    /// <summary>Resolves a localized string by key, for use from code-behind.</summary>
    private static string L(string key) => LocKeyExtension.Catalog?.Get(key) ?? key;

    internal sealed record EventRow(UnifiedEvent Event)
    {
        /// <summary>
        /// A parsed timestamp is converted from UTC to local time; if there is none, the raw
        /// timestamp text is shown as is.
        /// </summary>
        public string TimeText => Event.TimestampUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? Event.RawTimestamp;
        public string SourceText => Event.Source;
        /// <summary>
        /// With an id and name "Gate", id 7 gives "Gate (#7)"; a blank name gives "#7"; without an
        /// id, the name alone or an empty string.
        /// </summary>
        public string DeviceText => Event.DeviceId is { } id
            ? (string.IsNullOrWhiteSpace(Event.DeviceName) ? $"#{id}" : $"{Event.DeviceName} (#{id})")
            : Event.DeviceName ?? string.Empty;
        public string IpText => Event.DeviceIp ?? string.Empty;
        public string TypeText => Event.EventType;
        public string DetailText => Event.Detail;
    }
}
