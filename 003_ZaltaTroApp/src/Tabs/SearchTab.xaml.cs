using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs;

public partial class SearchTab : UserControl
{
    /// <summary>
    /// Each pill pairs the filter key stored in its button's Tag with the locale key of its
    /// caption. "all" is the only key that has no section of its own, and it sends a null type to
    /// the search client.
    /// </summary>
    private static readonly (string Key, string LabelKey)[] TypePills =
    {
        ("all", "searchTab.tabAll"),
        ("devices", "searchTab.tabDevices"),
        ("alerts", "searchTab.tabAlerts"),
        ("audit", "searchTab.tabLogs"),
        ("knowledge", "searchTab.tabKnowledge"),
    };

    /// <summary>
    /// Sets the fixed order in which result sections appear. A result whose type matches none of
    /// these entries, even ignoring case, still counts toward the visible total but gets no
    /// section.
    /// </summary>
    private static readonly (string Type, string Icon, string LabelKey)[] SectionOrder =
    {
        ("devices", "📱", "searchTab.secDevices"),
        ("alerts", "⚠️", "searchTab.secAlerts"),
        ("audit", "📋", "searchTab.secAuditLog"),
        ("knowledge", "🧠", "searchTab.secKnowledge"),
    };

    private readonly ISearchClient _searchClient;
    private readonly LocaleCatalog _locale;
    /// <summary>
    /// Called with the Type of a clicked result. The tab only awaits it.
    /// </summary>
    private readonly Func<string, Task> _navigateToResultTypeAsync;
    /// <summary>
    /// The timer is restarted on every keystroke that leaves a usable query, so a search fires only
    /// once typing pauses for the full interval.
    /// </summary>
    private readonly DispatcherTimerWrapper _debounceTimer;
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Holds the source for the search now in flight. A newer search cancels it, and
    /// RunSearchAsync's finally block clears this field only if it still holds that search's own
    /// source.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;
    /// <summary>
    /// Holds either "all" or one of the TypePills keys, and is changed only by a pill click.
    /// </summary>
    private string _activeType = "all";
    /// <summary>
    /// Holds the unfiltered results of the last search that completed. The CSV export filters them
    /// again by the active pill.
    /// </summary>
    private IReadOnlyList<SearchResult> _lastResults = Array.Empty<SearchResult>();

    public SearchTab(ISearchClient searchClient, LocaleCatalog locale, Func<string, Task> navigateToResultTypeAsync)
    {
        InitializeComponent();
        _searchClient = searchClient;
        _locale = locale;
        _navigateToResultTypeAsync = navigateToResultTypeAsync;
        // DispatcherTimer ticks on the dispatcher that created it, so the search this starts can
        // touch controls directly.
        _debounceTimer = new DispatcherTimerWrapper(TimeSpan.FromMilliseconds(400), DebounceTimer_Tick);

        BuildTypePills();

        Loaded += (_, _) =>
        {
            _loadGuard.BeginLoad();
            QueryBox.Focus();
        };
        // Stopping the timer on unload keeps a pending tick from running a search after the tab
        // leaves the tree.
        Unloaded += (_, _) => _debounceTimer.Stop();
    }

    private void BuildTypePills()
    {
        foreach (var (key, labelKey) in TypePills)
        {
            var button = new Button
            {
                Content = _locale.Get(labelKey),
                Style = (Style)FindResource("SecondaryButtonStyle"),
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(0, 0, 8, 0),
                Tag = key,
            };
            button.Click += TypePill_Click;
            TypePillsPanel.Children.Add(button);
        }

        // Applies the bold text and 2-pixel border to the initial "all" pill.
        UpdatePillHighlight();
    }

    private void UpdatePillHighlight()
    {
        foreach (var child in TypePillsPanel.Children)
        {
            if (child is not Button button || button.Tag is not string key)
            {
                continue;
            }

            var active = key == _activeType;
            button.FontWeight = active ? FontWeights.Bold : FontWeights.Normal;
            button.BorderThickness = active ? new Thickness(2) : new Thickness(1);
        }
    }

    private async void TypePill_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string key })
        {
            return;
        }

        // Switching pills queries the client again with the new type instead of filtering
        // _lastResults locally.
        _activeType = key;
        UpdatePillHighlight();
        await RunSearchAsync();
    }

    private void QueryBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _debounceTimer.Stop();

        // When the text normalizes to null, the view is cleared at once. Any in-flight search is
        // cancelled so that its late reply is dropped by the token check in RunSearchAsync.
        if (GlobalSearchQuery.Normalize(QueryBox.Text) is null)
        {
            _searchCancellation?.Cancel();
            ResultsHost.Children.Clear();
            NoResultsText.Visibility = Visibility.Collapsed;
            _lastResults = Array.Empty<SearchResult>();
            ExportCsvButton.IsEnabled = false;
            return;
        }

        _debounceTimer.Start();
    }

    private void QueryBox_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter bypasses the debounce. Stopping the timer first keeps a pending tick from running
        // the same search a second time.
        _debounceTimer.Stop();
        _ = RunSearchAsync();
    }

    private async void DebounceTimer_Tick()
    {
        // DispatcherTimer repeats until stopped, so it is stopped on the first tick to give one
        // search per pause.
        _debounceTimer.Stop();
        await RunSearchAsync();
    }

    private async Task RunSearchAsync()
    {
        // The text is read now, not when the timer started, so the latest contents of the box are
        // searched.
        var query = GlobalSearchQuery.Normalize(QueryBox.Text);
        if (query is null)
        {
            return;
        }

        // Cancelling marks the older search as stale. That search checks its token once
        // SearchAsync returns and then discards its results.
        _searchCancellation?.Cancel();
        var cancellation = _searchCancellation = new CancellationTokenSource();
        var token = cancellation.Token;

        try
        {
            SearchingText.Visibility = Visibility.Visible;
            var results = await _searchClient.SearchAsync(query, _activeType == "all" ? null : _activeType);
            // Drops the reply if this search was cancelled or the box changed meanwhile. For
            // example, if the user types "pumps" before the reply for "pump" arrives, the "pump"
            // results are never shown.
            if (token.IsCancellationRequested || query != GlobalSearchQuery.Normalize(QueryBox.Text))
            {
                return;
            }

            _lastResults = results;
            RenderResults(query, results);
        }
        catch (HttpRequestException)
        {
            // A cancelled search swallows the HTTP failure silently, so it cannot overwrite the
            // newer search's view with the offline message.
            if (token.IsCancellationRequested)
            {
                return;
            }

            ResultsHost.Children.Clear();
            NoResultsText.Visibility = Visibility.Visible;
            NoResultsText.Text = _locale.Get("searchTab.offline");
            _lastResults = Array.Empty<SearchResult>();
            ExportCsvButton.IsEnabled = false;
        }
        finally
        {
            // Only a search that was not cancelled hides the indicator, so a stale search cannot
            // hide it while a newer one is still running.
            if (!token.IsCancellationRequested)
            {
                SearchingText.Visibility = Visibility.Collapsed;
            }

            cancellation.Dispose();
            // The source has just been disposed, so the field is nulled unless a newer search
            // already replaced it. This keeps a later Cancel from reaching the disposed source.
            if (ReferenceEquals(_searchCancellation, cancellation))
            {
                _searchCancellation = null;
            }
        }
    }

    private void RenderResults(string query, IReadOnlyList<SearchResult> results)
    {
        ResultsHost.Children.Clear();
        // Groups results by type ignoring case and lowercases each key. For example, "Devices" and
        // "devices" merge under "devices", which the lowercase SectionOrder lookup then finds.
        var byType = results
            .GroupBy(r => r.Type, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key.ToLowerInvariant(), g => (IReadOnlyList<SearchResult>)g.ToList(), StringComparer.OrdinalIgnoreCase);

        var visible = GetVisibleResults(results, byType);
        NoResultsText.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The query is the only format argument passed to the localized template. The text is set
        // even while it stays hidden.
        NoResultsText.Text = string.Format(_locale.Get("searchTab.noResults"), query);
        ExportCsvButton.IsEnabled = visible.Count > 0;

        foreach (var (type, icon, labelKey) in SectionOrder)
        {
            // With a specific pill active, every other section is skipped.
            if (_activeType != "all" && !string.Equals(_activeType, type, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!byType.TryGetValue(type, out var rows) || rows.Count == 0)
            {
                continue;
            }

            ResultsHost.Children.Add(BuildSection(icon, _locale.Get(labelKey), rows));
        }
    }

    /// <summary>
    /// Returns results unchanged for "all". Otherwise it returns the active type's group, or an
    /// empty list when the client returned none of that type.
    /// </summary>
    private IReadOnlyList<SearchResult> GetVisibleResults(
        IReadOnlyList<SearchResult> results,
        IReadOnlyDictionary<string, IReadOnlyList<SearchResult>> byType)
    {
        if (_activeType == "all")
        {
            return results;
        }

        return byType.TryGetValue(_activeType, out var filtered)
            ? filtered
            : Array.Empty<SearchResult>();
    }

    private void ExportCsvButton_Click(object sender, RoutedEventArgs e)
    {
        // Grouping is rebuilt from _lastResults so that the export contains the same rows the
        // active pill shows.
        var byType = _lastResults
            .GroupBy(r => r.Type, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key.ToLowerInvariant(), g => (IReadOnlyList<SearchResult>)g.ToList(), StringComparer.OrdinalIgnoreCase);
        var visible = GetVisibleResults(_lastResults, byType);
        if (visible.Count == 0)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = $"search_results_{DateTime.Now:yyyy-MM-dd_HHmmss}.csv",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The button is re-enabled in finally even if the write throws. The exception itself is
        // not caught here.
        ExportCsvButton.IsEnabled = false;
        try
        {
            File.WriteAllBytes(dialog.FileName, SearchResultCsvExport.ToCsvBytes(visible));
        }
        finally
        {
            ExportCsvButton.IsEnabled = true;
        }
    }

    private FrameworkElement BuildSection(string icon, string label, IReadOnlyList<SearchResult> rows)
    {
        var heading = new TextBlock
        {
            Text = $"{icon} {label} ({rows.Count})",
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 12, 0, 6),
        };

        // Each section gets its own ListBox bound to its group's list. All of these lists share
        // one selection handler.
        var list = new ListBox
        {
            ItemsSource = rows,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };
        list.SelectionChanged += ResultsList_SelectionChanged;

        // Builds the item template in code: a StackPanel with Title above a smaller Subtitle, both
        // bound by property name on each SearchResult.
        var template = new DataTemplate();
        var factory = new FrameworkElementFactory(typeof(StackPanel));
        factory.SetValue(StackPanel.MarginProperty, new Thickness(4));

        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Title"));
        factory.AppendChild(title);

        var subtitle = new FrameworkElementFactory(typeof(TextBlock));
        subtitle.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Subtitle"));
        subtitle.SetValue(TextBlock.FontSizeProperty, 12.0);
        // A resource reference keeps the subtitle colour following the resource if it is replaced
        // at run time.
        subtitle.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        factory.AppendChild(subtitle);

        template.VisualTree = factory;
        list.ItemTemplate = template;

        var panel = new StackPanel();
        panel.Children.Add(heading);
        panel.Children.Add(new Border { Style = (Style)FindResource("CardBorderStyle"), Child = list });
        return panel;
    }

    private async void ResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only newly added items count. Clearing the selection below raises SelectionChanged again
        // with no added items, and that call returns here.
        var selected = e.AddedItems.OfType<SearchResult>().FirstOrDefault();
        if (selected is null)
        {
            return;
        }

        if (sender is ListBox listBox)
        {
            // Clearing the selection lets the same result be clicked again to navigate again.
            listBox.SelectedItem = null;
        }

        // Navigation receives only the result's type, not the result itself.
        await _navigateToResultTypeAsync(selected.Type);
    }

    /// <summary>
    /// Minimal timer wrapper keeping the debounce logic isolated.
    /// </summary>
    private sealed class DispatcherTimerWrapper
    {
        private readonly DispatcherTimer _timer;

        public DispatcherTimerWrapper(TimeSpan interval, Action onTick)
        {
            _timer = new DispatcherTimer { Interval = interval };
            // The tick's sender and arguments are dropped, so the callback stays a plain Action.
            _timer.Tick += (_, _) => onTick();
        }

        public void Start() => _timer.Start();

        public void Stop() => _timer.Stop();
    }
}
