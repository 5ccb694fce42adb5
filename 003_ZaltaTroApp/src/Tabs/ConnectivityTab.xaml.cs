/*
 * Runs three network checks (DNS lookup, STUN and proxy) through the injected connectivity client
 * and shows localized results in this WPF tab. Each click handler reads and tidies its inputs,
 * then passes an async lambda to RunBusyAsync, which shows the busy bar and disables all three
 * test buttons until the lambda finishes. Failures that come back in the result object, or as a
 * ConnectivityException, are written into that test's own result text. An HttpRequestException
 * only changes the shared status line.
 */
using ZaltaTro.Core;
using ZaltaTro.Core.Admin;
using ZaltaTro.Core.Localization;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Connectivity tab. Server reachability tests that do not depend on the
/// broker: a DNS lookup (pre-filled with the configured MQTT hostname), a STUN
/// test against a chosen server and port, and a test of an egress proxy.
/// </summary>
public partial class ConnectivityTab : UserControl
{
    /// <summary>
    /// Every test call goes through this client; the tab keeps no results of its own.
    /// </summary>
    private readonly IConnectivityClient _connectivityClient;
    private readonly LocaleCatalog _locale;

    public ConnectivityTab(IConnectivityClient connectivityClient, LocaleCatalog locale)
    {
        InitializeComponent();
        _connectivityClient = connectivityClient;
        _locale = locale;

        // Pre-filled with the configured MQTT host, so pressing the DNS button without editing
        // checks that name.
        DnsHostnameBox.Text = ServerEndpoint.MqttHost;
    }

    private async void TestDnsButton_Click(object sender, RoutedEventArgs e)
    {
        // Null text stays null and whitespace-only text trims to "", so both cases stop at the
        // check below.
        var hostname = DnsHostnameBox.Text?.Trim();
        if (string.IsNullOrEmpty(hostname))
        {
            StatusText.Text = _locale.Get("connectivityTab.enterHostname");
            return;
        }

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _connectivityClient.TestDnsAsync(hostname, 5d);
                // The unroutable warning only applies to a successful lookup. It adds a heading
                // and the reason, then repeats the normal success line.
                if (result.Ok && result.Unroutable)
                {
                    DnsResultText.Text = _locale.Get("connectivityTab.dnsUnroutableHeading") + Environment.NewLine +
                        string.Format(_locale.Get("connectivityTab.dnsUnroutableWarning"), result.UnroutableReason) + Environment.NewLine +
                        string.Format(_locale.Get("connectivityTab.dnsOk"), result.PrimaryIp, string.Join(", ", result.Ips));
                }
                else
                {
                    // The IP list is joined with ", ", so two addresses appear as "a, b" after the
                    // primary IP.
                    DnsResultText.Text = result.Ok
                        ? string.Format(_locale.Get("connectivityTab.dnsOk"), result.PrimaryIp, string.Join(", ", result.Ips))
                        : string.Format(_locale.Get("connectivityTab.testFailed"), result.Error);
                }
                // The timestamp is only set when a result came back. Neither catch below updates
                // it.
                StatusText.Text = string.Format(_locale.Get("connectivityTab.dnsTestRanAt"), DateTime.Now.ToShortTimeString());
            }
            catch (ConnectivityException ex)
            {
                DnsResultText.Text = string.Format(_locale.Get("connectivityTab.testFailed"), ex.Message);
            }
            catch (HttpRequestException ex)
            {
                // Only the status line changes here, so DnsResultText keeps whatever the previous
                // run left.
                StatusText.Text = HttpFailureMessages.Describe(_locale, ex);
            }
        });
    }

    private async void TestStunButton_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the DNS and proxy tests, an empty server is not rejected; "" is passed to the
        // client.
        var server = StunServerBox.Text?.Trim() ?? "";
        // Text that does not parse, such as "" or "abc", falls back to 19302. Any parsed int,
        // including 0 or a negative value, is used as typed.
        var port = int.TryParse(StunPortBox.Text, out var parsed) ? parsed : 19302;

        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _connectivityClient.TestStunAsync(server, port);
                StunResultText.Text = result.Ok
                    ? string.Format(_locale.Get("connectivityTab.stunOk"), result.NatType, result.ExternalIp, result.ExternalPort, result.TraversalDifficulty, result.Recommendation)
                    : string.Format(_locale.Get("connectivityTab.testFailed"), result.Error);
                StatusText.Text = string.Format(_locale.Get("connectivityTab.stunTestRanAt"), DateTime.Now.ToShortTimeString());
            }
            catch (ConnectivityException ex)
            {
                StunResultText.Text = string.Format(_locale.Get("connectivityTab.testFailed"), ex.Message);
            }
            catch (HttpRequestException ex)
            {
                StatusText.Text = HttpFailureMessages.Describe(_locale, ex);
            }
        });
    }

    private async void TestProxyButton_Click(object sender, RoutedEventArgs e)
    {
        // A proxy host is required; without one the handler stops before any request is made.
        var host = ProxyHostBox.Text?.Trim();
        if (string.IsNullOrEmpty(host))
        {
            StatusText.Text = _locale.Get("connectivityTab.enterProxyHost");
            return;
        }

        // Same fallback rule as the STUN port, with 8080 as the default.
        var port = int.TryParse(ProxyPortBox.Text, out var p) ? p : 8080;
        // The scheme comes from the selected item's Tag. No selection, or a Tag that is not a
        // string, gives "http".
        var scheme = (ProxySchemeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "http";
        var username = ProxyUsernameBox.Text?.Trim() ?? "";
        var password = ProxyPasswordBox.Password ?? "";

        await RunBusyAsync(async () =>
        {
            try
            {
                // ProxyTestRequest is positional, so keep the order host, port, username,
                // password, scheme.
                var result = await _connectivityClient.TestProxyAsync(
                    new ProxyTestRequest(host, port, username, password, scheme));
                ProxyResultText.Text = result.Ok
                    ? string.Format(_locale.Get("connectivityTab.proxyOk"), result.Proxy, result.Target, result.StatusCode)
                    : string.Format(_locale.Get("connectivityTab.testFailed"), result.Error);
                StatusText.Text = string.Format(_locale.Get("connectivityTab.proxyTestRanAt"), DateTime.Now.ToShortTimeString());
            }
            catch (ConnectivityException ex)
            {
                ProxyResultText.Text = string.Format(_locale.Get("connectivityTab.testFailed"), ex.Message);
            }
            catch (HttpRequestException ex)
            {
                StatusText.Text = HttpFailureMessages.Describe(_locale, ex);
            }
        });
    }

    /// <summary>
    /// Shared wrapper for all three tests, so they cannot be started again from these buttons while
    /// one is running.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        BusyBar.Visibility = Visibility.Visible;
        TestDnsButton.IsEnabled = false;
        TestStunButton.IsEnabled = false;
        TestProxyButton.IsEnabled = false;
        try
        {
            await action();
        }
        finally
        {
            BusyBar.Visibility = Visibility.Collapsed;
            TestDnsButton.IsEnabled = true;
            TestStunButton.IsEnabled = true;
            TestProxyButton.IsEnabled = true;
        }
    }
}
