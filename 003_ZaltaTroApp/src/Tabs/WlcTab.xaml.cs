/*
 * Lists, polls, adds and deletes wireless LAN controllers through an injected IWlcClient and
 * reports each outcome in one status line. Every list refresh asks the load guard for a new
 * cancellation token and drops its result if that token is cancelled when the call returns.
 * Refreshes run on load, on the Refresh button, and after each successful poll, add or delete. The
 * grid's selection is mirrored into a field that the poll and delete handlers read. Each of those
 * three action handlers disables its own button during the call and re-enables it in a finally
 * block, so a failed call leaves the button usable.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Infra;

namespace ZaltaTro.App.Tabs;

public partial class WlcTab : UserControl
{
    private readonly IWlcClient _wlcClient;
    /// <summary>
    /// Supplies the token that each RefreshAsync call checks before it touches the UI.
    /// </summary>
    private readonly TabLoadGuard _loadGuard = new();
    /// <summary>
    /// Set only by the grid's selection handler; it is null when nothing or a non-Wlc item is
    /// selected, and the poll and delete handlers refuse to act then.
    /// </summary>
    private Wlc? _selectedWlc;

    public WlcTab(IWlcClient wlcClient)
    {
        InitializeComponent();
        _wlcClient = wlcClient;
        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        => await RefreshAsync(_loadGuard.BeginLoad());

    /// <summary>
    /// On a network failure, ItemsSource keeps whatever it already holds, which is why the offline
    /// message speaks of last known data; a WlcException shows its message instead. Every outcome
    /// returns without changes once the token is cancelled, so a response whose token was cancelled
    /// alters nothing on screen.
    /// </summary>
    private async Task RefreshAsync(System.Threading.CancellationToken token)
    {
        try
        {
            IReadOnlyList<Wlc> wlcs = await _wlcClient.GetWlcAsync();
            if (token.IsCancellationRequested) return;

            WlcGrid.ItemsSource = wlcs;
            EmptyStateText.Visibility = ShouldShowEmptyState(wlcs.Count) ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = $"Last updated: {DateTime.Now:t}";
        }
        catch (WlcException ex)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = "Failed to load WLC list: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            if (token.IsCancellationRequested) return;
            StatusText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
        }
    }

    /// <summary>
    /// Kept static and apart from the UI so the rule can be tested: a count of 0 shows the
    /// empty-state text, and a count of 1 or more hides it.
    /// </summary>
    internal static bool ShouldShowEmptyState(int wlcCount) => wlcCount == 0;

    private void WlcGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedWlc = WlcGrid.SelectedItem as Wlc;
    }

    private async void PollButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedWlc is null)
        {
            StatusText.Text = "Select a WLC to poll.";
            return;
        }

        // Copied before the await, so the request and every status message use the controller
        // selected at click time even if the selection changes meanwhile.
        int id = _selectedWlc.Id;
        string name = _selectedWlc.Name;
        try
        {
            PollButton.IsEnabled = false;
            StatusText.Text = $"Polling WLC {name}...";

            WlcPollResult result = await _wlcClient.PollAsync(id);
            // For example, 7 online of 9 managed APs shows as 7/9 APs online.
            StatusText.Text = $"Polled {name}: {result.OnlineApCount}/{result.ManagedApCount} APs online, {result.ClientCount} clients, {result.RogueApCount} rogue APs detected.";
            // The list is reloaded only after a successful poll.
            await RefreshAsync(_loadGuard.BeginLoad());
        }
        catch (WlcException ex)
        {
            StatusText.Text = "Poll failed: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            StatusText.Text = "Network error during poll.";
        }
        finally
        {
            PollButton.IsEnabled = true;
        }
    }

    private async void AddButton_Click(object sender, RoutedEventArgs e)
    {
        string name = NameTextBox.Text.Trim();
        string ip = IpTextBox.Text.Trim();
        string vendor = VendorTextBox.Text.Trim();
        string username = UsernameTextBox.Text.Trim();
        string password = PasswordBox.Password.Trim();
        string apiToken = ApiTokenBox.Password.Trim();
        string? siteIdText = SiteIdTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(ip) || string.IsNullOrWhiteSpace(vendor))
        {
            StatusText.Text = "Name, IP, and Vendor are required.";
            return;
        }

        // A blank Site ID is sent as null; otherwise it must parse as an int, so "12" becomes 12,
        // while "12a" stops the add before any request is made.
        int? siteId = null;
        if (!string.IsNullOrWhiteSpace(siteIdText))
        {
            if (!int.TryParse(siteIdText, out int parsed))
            {
                StatusText.Text = "Site ID must be a valid integer.";
                return;
            }
            siteId = parsed;
        }

        try
        {
            AddButton.IsEnabled = false;
            StatusText.Text = $"Adding WLC {name}...";

            // Blank optional credentials are sent as null rather than as empty strings.
            WlcCreate request = new WlcCreate(
                name,
                ip,
                vendor,
                string.IsNullOrWhiteSpace(username) ? null : username,
                string.IsNullOrWhiteSpace(password) ? null : password,
                string.IsNullOrWhiteSpace(apiToken) ? null : apiToken,
                siteId);

            await _wlcClient.AddWlcAsync(request);
            StatusText.Text = $"Added WLC {name}.";

            // The form is reset only after the add succeeds, so on failure the entries stay for
            // another try; Vendor is set back to unifi rather than cleared.
            NameTextBox.Clear();
            IpTextBox.Clear();
            VendorTextBox.Text = "unifi";
            UsernameTextBox.Clear();
            PasswordBox.Password = string.Empty;
            ApiTokenBox.Password = string.Empty;
            SiteIdTextBox.Clear();
            await RefreshAsync(_loadGuard.BeginLoad());
        }
        catch (WlcException ex)
        {
            StatusText.Text = "Add failed: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            StatusText.Text = "Network error during add.";
        }
        finally
        {
            AddButton.IsEnabled = true;
        }
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedWlc is null)
        {
            StatusText.Text = "Select a WLC to delete.";
            return;
        }

        string name = _selectedWlc.Name;
        int id = _selectedWlc.Id;

        // Declining leaves the status text and the selection untouched and sends no request.
        if (!ConfirmationDialog.Ask(
                Window.GetWindow(this),
                "Confirm Delete",
                $"Delete WLC \"{name}\"? This will remove the controller from monitoring only (the physical device itself is not affected).",
                null,
                null,
                null))
        {
            return;
        }

        try
        {
            DeleteButton.IsEnabled = false;
            StatusText.Text = $"Deleting WLC {name}...";

            await _wlcClient.DeleteAsync(id);
            StatusText.Text = $"Deleted WLC {name}.";
            await RefreshAsync(_loadGuard.BeginLoad());
        }
        catch (WlcException ex)
        {
            StatusText.Text = "Delete failed: " + ex.Message;
        }
        catch (HttpRequestException)
        {
            StatusText.Text = "Network error during delete.";
        }
        finally
        {
            DeleteButton.IsEnabled = true;
        }
    }
}
