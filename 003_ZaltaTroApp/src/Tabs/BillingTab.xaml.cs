/*
 * Loads a billing summary, an account list and an invoice list from an IBillingClient, and lets
 * the user generate an invoice or mark one paid. Every client call runs inside RunBusyAsync, which
 * shows a busy bar and disables the three action buttons until the work ends. Each refresh gets a
 * cancellation token from the TabLoadGuard and checks it after every await, so a cancelled load
 * stops writing to the UI. Grid selections feed shared fields: the chosen account fills the
 * Account Id box, and the chosen invoice is what Mark Paid acts on. A successful generate or
 * mark-paid starts a fresh refresh.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Billing;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Tabs
{
    /// <summary>
    /// Billing tab — view billing summary, accounts, and invoices; generate new invoices and mark
    /// invoices paid; all backed by <see cref="IBillingClient"/>.
    /// </summary>
    public partial class BillingTab : UserControl
    {
        private readonly IBillingClient _client;
        private readonly LocaleCatalog _locale;
        private BillingAccount? _selectedAccount;
        private Invoice? _selectedInvoice;

        /// <summary>
        /// Every refresh takes its token from this guard, including refreshes started after
        /// generating an invoice or marking one paid.
        /// </summary>
        private readonly TabLoadGuard _loadGuard = new();

        public BillingTab(IBillingClient client, LocaleCatalog locale)
        {
            InitializeComponent();
            _client = client;
            _locale = locale;

            // Loaded can fire again when the control is re-added to the visual tree, and each time
            // it starts another refresh.
            Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e) =>
            await RefreshAsync(_loadGuard.BeginLoad());

        private async Task RefreshAsync(CancellationToken token)
        {
            // When this is called from inside another RunBusyAsync action, the inner finally
            // re-enables the buttons, and the outer finally then sets the same state again.
            await RunBusyAsync(async () =>
            {
                try
                {
                    var summary = await _client.GetSummaryAsync();
                    // If the token is cancelled between sections, the earlier sections keep their
                    // new values and later ones keep the old values. For example, a cancel after
                    // the summary leaves both grids unchanged.
                    if (token.IsCancellationRequested) return;
                    SummaryActiveAccountsText.Text = summary.ActiveAccounts.ToString(CultureInfo.InvariantCulture);
                    SummaryTotalInvoicesText.Text = summary.TotalInvoices.ToString(CultureInfo.InvariantCulture);
                    SummaryPaidText.Text = summary.Paid.ToString(CultureInfo.InvariantCulture);
                    SummaryPendingText.Text = summary.Pending.ToString(CultureInfo.InvariantCulture);
                    // N0 uses the current culture, unlike the invariant counts above, so 1234567
                    // shows as "1,234,567" under en-US.
                    SummaryText.Text = $"Revenue: {summary.TotalRevenueTwd:N0} TWD " +
                        $"| Models: {string.Join(", ", summary.SupportedModels)}";

                    var accounts = await _client.GetAccountsAsync();
                    if (token.IsCancellationRequested) return;
                    AccountsGrid.ItemsSource = accounts;

                    var invoices = await _client.GetInvoicesAsync();
                    if (token.IsCancellationRequested) return;
                    InvoicesGrid.ItemsSource = invoices;

                    StatusText.Text = $"Last updated: {DateTime.Now:t}";
                }
                catch (BillingException ex)
                {
                    // A cancelled load drops its error without touching StatusText.
                    if (token.IsCancellationRequested) return;
                    StatusText.Text = "Failed to load billing data: " + ex.Message;
                }
                catch (HttpRequestException)
                {
                    if (token.IsCancellationRequested) return;
                    // Nothing is cleared here, so whatever an earlier load wrote stays on screen
                    // as the "last known data".
                    StatusText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
                }
            });
        }

        private void AccountsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The cast gives null when nothing is selected. In that case the Account Id box keeps
            // its previous text.
            _selectedAccount = AccountsGrid.SelectedItem as BillingAccount;
            if (_selectedAccount != null)
                AccountIdBox.Text = _selectedAccount.Id.ToString();
        }

        private void InvoicesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedInvoice = InvoicesGrid.SelectedItem as Invoice;
        }

        private async void GenerateButton_Click(object sender, RoutedEventArgs e)
        {
            // The text is trimmed before parsing, so " 42 " gives 42. Empty or non-numeric text
            // stops here.
            if (!int.TryParse(AccountIdBox.Text.Trim(), out var accountId))
            {
                StatusText.Text = "Enter a valid Account Id.";
                return;
            }
            // The period values are sent as raw text; they are only checked for being non-empty.
            var start = PeriodStartBox.Text.Trim();
            var end = PeriodEndBox.Text.Trim();
            if (string.IsNullOrEmpty(start) || string.IsNullOrEmpty(end))
            {
                StatusText.Text = "Enter both Period Start and Period End.";
                return;
            }
            // This is null unless the selected item is a ComboBoxItem whose Content is a string.
            var model = ((BillingModelCombo.SelectedItem as ComboBoxItem)?.Content as string);

            // Yes/No confirmation before calling GenerateInvoiceAsync.
            if (!ConfirmationDialog.Ask(
                    Window.GetWindow(this),
                    _locale.Get("billingTab.confirmInvoiceTitle"),
                    string.Format(_locale.Get("billingTab.confirmInvoiceMessage"), accountId, start, end),
                    string.IsNullOrEmpty(model)
                        ? _locale.Get("billingTab.confirmInvoiceModelDefault")
                        : string.Format(_locale.Get("billingTab.confirmInvoiceModelSelected"), model)))
            {
                return;
            }

            // An empty model is sent as null, which matches the default-model wording shown in the
            // confirmation.
            var request = new InvoiceGenerateRequest(
                accountId,
                start,
                end,
                string.IsNullOrEmpty(model) ? null : model);

            await RunBusyAsync(async () =>
            {
                try
                {
                    var created = await _client.GenerateInvoiceAsync(request);
                    StatusText.Text = $"Invoice {created} generated at {DateTime.Now:t}.";
                    // The refresh runs inside this busy scope, so the buttons stay disabled until
                    // the grids reload.
                    await RefreshAsync(_loadGuard.BeginLoad());
                }
                catch (BillingException ex)
                {
                    StatusText.Text = "Failed to generate invoice: " + ex.Message;
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        private async void MarkPaidButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedInvoice is null)
            {
                StatusText.Text = "Select an invoice to mark paid.";
                return;
            }

            // Yes/No confirmation before calling MarkPaidAsync.
            if (!ConfirmationDialog.Ask(
                    Window.GetWindow(this),
                    _locale.Get("billingTab.confirmMarkPaidTitle"),
                    string.Format(_locale.Get("billingTab.confirmMarkPaidMessage"),
                        _selectedInvoice.InvoiceNumber, _selectedInvoice.Id)))
            {
                return;
            }
            // The id is captured before the await because the grids stay enabled while busy. The
            // action therefore applies to the confirmed invoice even if the selection changes.
            var id = _selectedInvoice.Id;

            await RunBusyAsync(async () =>
            {
                try
                {
                    await _client.MarkPaidAsync(id);
                    StatusText.Text = $"Invoice {id} marked paid at {DateTime.Now:t}.";
                    // Clearing the field means the next Mark Paid click needs a new selection
                    // change.
                    _selectedInvoice = null;
                    await RefreshAsync(_loadGuard.BeginLoad());
                }
                catch (BillingException ex)
                {
                    StatusText.Text = $"Failed to mark invoice {id} paid: {ex.Message}";
                }
                catch (HttpRequestException)
                {
                    StatusText.Text = _locale.Get("common.offlineError");
                }
            });
        }

        /// <summary>
        /// The finally block restores the controls even when the action throws an exception the
        /// inner handlers don't catch; that exception then propagates to the calling handler.
        /// </summary>
        private async Task RunBusyAsync(Func<Task> action)
        {
            BusyBar.Visibility = Visibility.Visible;
            // Only these buttons are disabled. Grid selection and the Loaded refresh still work
            // during an operation.
            RefreshButton.IsEnabled = false;
            GenerateButton.IsEnabled = false;
            MarkPaidButton.IsEnabled = false;
            try
            {
                await action();
            }
            finally
            {
                BusyBar.Visibility = Visibility.Collapsed;
                RefreshButton.IsEnabled = true;
                GenerateButton.IsEnabled = true;
                MarkPaidButton.IsEnabled = true;
            }
        }
    }
}
