/*
 * Collects a name, serial and IP for an NVR, checks them locally and registers the device through
 * the NVR client. On success, the form panel is replaced by a result panel that shows the setup
 * destination, cloud port and auth key, each with a copy button. The entered IP is kept so that
 * its admin page can be opened in the default browser. Validation and request errors appear in a
 * single error text.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

public partial class AddNvrWindow : Window
{
	private readonly INvrClient _nvrClient;

	private readonly LocaleCatalog _locale;

	/// <summary>
	/// Set only after a successful registration; the admin-page button does nothing while it is
	/// null.
	/// </summary>
	private string? _enteredIp;

	/// <summary>
	/// A null default leaves the box's initial text unchanged.
	/// </summary>
	public AddNvrWindow(INvrClient nvrClient, LocaleCatalog locale, string? defaultName = null, string? defaultSn = null, string? defaultIp = null)
	{
		InitializeComponent();
		_nvrClient = nvrClient;
		_locale = locale;
		if (defaultName != null)
		{
			NameBox.Text = defaultName;
		}
		if (defaultSn != null)
		{
			SnBox.Text = defaultSn;
		}
		if (defaultIp != null)
		{
			IpBox.Text = defaultIp;
		}
	}

	private void CancelButton_Click(object sender, RoutedEventArgs e)
	{
		Close();
	}

	private async void SubmitButton_Click(object sender, RoutedEventArgs e)
	{
		// Any earlier error is hidden before validation runs again.
		ErrorText.Visibility = Visibility.Collapsed;
		string name = NameBox.Text.Trim();
		string sn = SnBox.Text.Trim();
		// A blank or whitespace-only IP becomes null, so one null check covers both cases.
		string ip = (string.IsNullOrWhiteSpace(IpBox.Text) ? null : IpBox.Text.Trim());
		if (string.IsNullOrEmpty(name))
		{
			ShowError(_locale.Get("addNvr.nameRequired"));
			return;
		}
		// The length is checked after trimming, so "  AB12C " becomes five characters and is
		// rejected.
		if (sn.Length < 6)
		{
			ShowError(_locale.Get("addNvr.snTooShort"));
			return;
		}
		if (ip == null)
		{
			ShowError(_locale.Get("addNvr.ipRequired"));
			return;
		}
		try
		{
			SubmitButton.IsEnabled = false;
			// Cancel is disabled as well, so the window cannot be closed mid-request; the finally
			// block re-enables both buttons.
			CancelButton.IsEnabled = false;
			NvrRegistrationResult result = await _nvrClient.RegisterAsync(name, sn, ip);
			DestinationResultBox.Text = result.SetupDestination;
			CloudPortResultBox.Text = result.SetupPort.ToString();
			AuthKeyResultBox.Text = result.AuthKey;
			_enteredIp = ip;
			OpenNvrAdminPageButton.IsEnabled = ip != null;
			FormPanel.Visibility = Visibility.Collapsed;
			ResultPanel.Visibility = Visibility.Visible;
		}
		catch (NvrException ex)
		{
			ShowError(ex.Message);
		}
		catch (HttpRequestException)
		{
			ShowError(_locale.Get("addNvr.offlineError"));
		}
		finally
		{
			SubmitButton.IsEnabled = true;
			CancelButton.IsEnabled = true;
		}
	}

	private void ShowError(string message)
	{
		ErrorText.Text = message;
		ErrorText.Visibility = Visibility.Visible;
	}

	private void OpenNvrAdminPageButton_Click(object sender, RoutedEventArgs e)
	{
		if (_enteredIp == null)
		{
			return;
		}
		try
		{
			// UseShellExecute hands the http URL to the system's default handler; a Win32Exception
			// from that launch is shown as an error.
			Process.Start(new ProcessStartInfo("http://" + _enteredIp)
			{
				UseShellExecute = true
			});
		}
		catch (Win32Exception)
		{
			ShowError(_locale.Get("addNvr.openAdminPageFailed"));
		}
	}

	private void CopyDestinationButton_Click(object sender, RoutedEventArgs e)
	{
		// Each copy button copies the current text of its result box.
		Clipboard.SetText(DestinationResultBox.Text);
	}

	private void CopyCloudPortButton_Click(object sender, RoutedEventArgs e)
	{
		Clipboard.SetText(CloudPortResultBox.Text);
	}

	private void CopyAuthKeyButton_Click(object sender, RoutedEventArgs e)
	{
		Clipboard.SetText(AuthKeyResultBox.Text);
	}

	private void DoneButton_Click(object sender, RoutedEventArgs e)
	{
		Close();
	}
}
