/*
 * Runs a vendor sign-in and device-onboarding screen on top of a portal client. A successful login
 * swaps the login panel for the portal panel and triggers a refresh, which loads the summary and
 * the device list together and keeps the summary for onboarding checks. Onboarding needs a prior
 * refresh, free slots, a MAC and user confirmation; it then shows the returned MQTT credentials
 * and refreshes again. Each network action maps portal and HTTP failures to localized status text
 * and re-enables its own button afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Vendor;

namespace ZaltaTro.App;

public partial class VendorPortalWindow : Window
{
	/// <summary>
	/// Shared by every handler and disposed when the window closes, so it must not be reused after
	/// that.
	/// </summary>
	private readonly IVendorPortalClient _client;

	private readonly LocaleCatalog _locale;

	/// <summary>
	/// Null until the first successful refresh; onboarding refuses to run while it is null.
	/// </summary>
	private VendorSummary? _summary;

	public VendorPortalWindow(IVendorPortalClient client, LocaleCatalog locale)
	{
		InitializeComponent();
		_client = client;
		_locale = locale;
		// The as-cast turns disposal into a no-op for clients that do not implement IDisposable.
		base.Closed += delegate
		{
			(_client as IDisposable)?.Dispose();
		};
	}

	private async void LoginButton_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			LoginButton.IsEnabled = false;
			// The email is trimmed but the password is sent exactly as typed.
			await _client.LoginAsync(EmailBox.Text.Trim(), PasswordBox.Password);
			// The password is cleared only on success, so a failed attempt leaves it in place for
			// a retry.
			PasswordBox.Clear();
			LoginPanel.Visibility = Visibility.Collapsed;
			PortalPanel.Visibility = Visibility.Visible;
			// RefreshAsync catches its own errors, so refresh failures appear in StatusText, not
			// LoginStatusText.
			await RefreshAsync();
		}
		catch (VendorPortalException ex)
		{
			LoginStatusText.Text = string.Format(_locale.Get("vendor.loginFailed"), ex.Message);
		}
		catch (HttpRequestException)
		{
			LoginStatusText.Text = _locale.Get("vendor.networkError");
		}
		finally
		{
			LoginButton.IsEnabled = true;
		}
	}

	private async void RefreshButton_Click(object sender, RoutedEventArgs e)
	{
		await RefreshAsync();
	}

	private async Task RefreshAsync()
	{
		try
		{
			RefreshButton.IsEnabled = false;
			// Both requests start before anything is awaited, so they run concurrently.
			Task<VendorSummary> summaryTask = _client.GetSummaryAsync();
			Task<IReadOnlyList<VendorDeviceStatus>> devicesTask = _client.GetDeviceStatusAsync();
			// If either task faults, the exception is rethrown here and the labels and grids keep
			// their previous values.
			await Task.WhenAll(summaryTask, devicesTask);
			_summary = await summaryTask;
			IReadOnlyList<VendorDeviceStatus> devices = await devicesTask;
			TotalText.Text = _summary.TotalDevices.ToString();
			ActiveText.Text = _summary.ActiveDevices.ToString();
			ConnectedText.Text = _summary.ConnectedDevices.ToString();
			SlotsText.Text = _summary.SlotsLeft.ToString();
			DevicesGrid.ItemsSource = devices;
			// The report picker gets the same list as the grid, so it offers exactly the devices
			// shown.
			ReportDeviceBox.ItemsSource = devices;
			StatusText.Text = _locale.Get("vendor.updated");
		}
		catch (VendorPortalException ex)
		{
			StatusText.Text = string.Format(_locale.Get("vendor.loadFailed"), ex.Message);
		}
		catch (HttpRequestException)
		{
			StatusText.Text = _locale.Get("vendor.networkError");
		}
		finally
		{
			RefreshButton.IsEnabled = true;
		}
	}

	private async void OnboardButton_Click(object sender, RoutedEventArgs e)
	{
		if (_summary == null)
		{
			StatusText.Text = _locale.Get("vendor.refreshFirst");
			return;
		}
		// The slot count comes from the last refresh, not from a fresh request.
		if (_summary.SlotsLeft <= 0)
		{
			StatusText.Text = _locale.Get("vendor.noSlots");
			return;
		}
		if (string.IsNullOrWhiteSpace(MacBox.Text))
		{
			StatusText.Text = _locale.Get("vendor.macRequired");
			return;
		}
		// The confirmation shows the trimmed MAC and the cached slot count; cancelling returns
		// before any button is disabled.
		if (!ConfirmationDialog.Ask(this, _locale.Get("vendor.onboard"), string.Format(_locale.Get("vendor.onboardConfirm"), MacBox.Text.Trim(), _summary.SlotsLeft)))
		{
			return;
		}
		try
		{
			OnboardButton.IsEnabled = false;
			// Only the MAC is validated, so the name and model may be sent as empty strings.
			VendorMqttCredentials credentials = await _client.OnboardDeviceAsync(MacBox.Text.Trim(), DeviceNameBox.Text.Trim(), DeviceModelBox.Text.Trim());
			CredentialsText.Text = FormatCredentials(credentials);
			CredentialsBox.Visibility = Visibility.Visible;
			StatusText.Text = _locale.Get("vendor.onboarded");
			// Refreshing afterwards updates the slot count and adds the new device to both lists.
			await RefreshAsync();
		}
		catch (VendorPortalException ex)
		{
			StatusText.Text = string.Format(_locale.Get("vendor.actionFailed"), ex.Message);
		}
		catch (HttpRequestException)
		{
			StatusText.Text = _locale.Get("vendor.networkError");
		}
		finally
		{
			OnboardButton.IsEnabled = true;
		}
	}

	private async void LoadReportButton_Click(object sender, RoutedEventArgs e)
	{
		string mac;
		// The pattern match requires a selected VendorDeviceStatus with a non-empty MAC, and it
		// assigns mac only when that holds.
		if (!(ReportDeviceBox.SelectedItem is VendorDeviceStatus device) || string.IsNullOrEmpty(mac = device.MacAddress))
		{
			StatusText.Text = _locale.Get("vendor.selectDevice");
			return;
		}
		try
		{
			VendorReport report = await _client.GetReportAsync(mac);
			ReportGrid.ItemsSource = report.TestCases;
			CompatibilityText.Text = _locale.Get("vendor.compatibility") + ": " + report.CompatibilityStatus;
		}
		catch (VendorPortalException ex)
		{
			StatusText.Text = string.Format(_locale.Get("vendor.loadFailed"), ex.Message);
		}
		catch (HttpRequestException)
		{
			StatusText.Text = _locale.Get("vendor.networkError");
		}
	}

	private void CopyCredentialsButton_Click(object sender, RoutedEventArgs e)
	{
		// The whole formatted block is copied, including the password.
		Clipboard.SetText(CredentialsText.Text);
		StatusText.Text = _locale.Get("vendor.credentialsCopied");
	}

	private void LogoutButton_Click(object sender, RoutedEventArgs e)
	{
		_client.Logout();
		PortalPanel.Visibility = Visibility.Collapsed;
		LoginPanel.Visibility = Visibility.Visible;
		// The credentials box is hidden so that the next session does not start with it showing.
		CredentialsBox.Visibility = Visibility.Collapsed;
		EmailBox.Clear();
		PasswordBox.Clear();
	}

	private static string FormatCredentials(VendorMqttCredentials value)
	{
		// Produces one labelled line per field, with the broker and port joined as host:port, then
		// a blank line and the note.
		return $"Broker: {value.Broker}:{value.Port}\nUsername: {value.Username}\nPassword: {value.Password}\nClient ID: {value.ClientId}\nTelemetry: {value.TelemetryTopic}\nStatus: {value.StatusTopic}\nCommand: {value.CommandTopic}\nConfig: {value.ConfigTopic}\nExpires: {value.ExpiresAt}\n\n{value.Note}";
	}
}
