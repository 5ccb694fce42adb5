using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Fiber;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// XGS-PON optical-health tab: a read-only grid of every ONU's latest classified
/// optical reading, mirroring only the server's diagnosis (never computes it
/// client-side). No CRUD form, no destructive action -- refresh is the only control.
/// </summary>
public partial class FiberHealthTab : UserControl
{
    private readonly IFiberHealthClient _fiberHealthClient;

    public FiberHealthTab(IFiberHealthClient fiberHealthClient)
    {
        InitializeComponent();
        _fiberHealthClient = fiberHealthClient;
        // Refresh on every Loaded so the tab re-fetches each time it is shown.
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private readonly TabLoadGuard _loadGuard = new();

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await RefreshAsync(_loadGuard.BeginLoad());

    private async Task RefreshAsync(CancellationToken token)
    {
        try
        {
            StatusText.Text = "Loading...";
            IReadOnlyList<FiberHealthEntry> health = await _fiberHealthClient.GetHealthAsync();
            // A newer load may have started during the await. In that case this stale result is
            // discarded.
            if (token.IsCancellationRequested) return;

            // The entries are bound as they arrive. The diagnosis is only displayed and is never
            // computed here.
            OnusGrid.ItemsSource = health;

            TotalOnusText.Text = health.Count.ToString();
            // An ONU counts as flagged when its diagnosis is non-empty. A null or empty diagnosis
            // is not counted.
            FlaggedOnusText.Text = health.Count(o => !string.IsNullOrEmpty(o.Diagnosis)).ToString();

            StatusText.Text = $"Last updated: {DateTime.Now:t}";
        }
        catch (FiberHealthException ex)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = "Failed to load fiber health: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            // The previous grid contents stay bound, which is why the message says it is showing
            // last known data.
            StatusText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
        }
    }
}
