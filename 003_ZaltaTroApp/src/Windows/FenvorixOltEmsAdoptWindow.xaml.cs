/*
 * Runs a Fenvorix EMS workflow: find an EMS host on the local network or type one in, then log in
 * to get a token and the OLT list. From there the user can list an OLT's ONUs and queue an OLT or
 * ONU for adoption. The handlers share _emsHost and _token. A scan or a login sets the host and a
 * login sets the token. Listing ONUs needs both, while adoption needs only the host plus a site id
 * from the credential store. EMS calls use a client with its own HttpClient, and adoption goes
 * through the API client passed in.
 */
using System.Windows;
using ZaltaTro.Core;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Pon;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Fenvorix OLT/ONU EMS adoption window -- discovery, login, list, and
/// adopt against the Fenvorix vendor EMS.
/// </summary>
public partial class FenvorixOltEmsAdoptWindow : Window
{
    private readonly FenvorixOltEmsClient _emsClient;
    private readonly FenvorixOltEmsAdoptClient _adoptClient;
    private readonly ICredentialStore _credentialStore;

    /// <summary>
    /// Host in "ip:port" form. A scan or a login sets it, and ONU listing and adoption read it.
    /// </summary>
    private string? _emsHost;
    /// <summary>
    /// Set only by a login, and required before ONUs can be listed.
    /// </summary>
    private string? _token;

    public FenvorixOltEmsAdoptWindow(FenvoRixApiClient api, ICredentialStore credentialStore)
    {
        InitializeComponent();
        _emsClient = new FenvorixOltEmsClient(new System.Net.Http.HttpClient());
        _adoptClient = new FenvorixOltEmsAdoptClient(api);
        _credentialStore = credentialStore;
    }

    private async void ScanButton_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "Scanning...";
        ScanButton.IsEnabled = false;
        try
        {
            // Discovery probes port 38880. Each host it finds gets that port appended below,
            // because login and later calls expect "ip:port".
            var found = await FenvorixEmsDiscovery.ScanAsync(38880, 300);
            if (found.Count == 0)
            {
                StatusText.Text = "No EMS server found on the local network. Enter an EMS host manually below.";
                return;
            }

            var candidates = found.Select(h => $"{h}:38880").ToList();
            EmsHostBox.ItemsSource = candidates;
            // The first candidate is preselected and stored as the host. When there are several,
            // the user can pick another from the box, and login reads whatever the box holds.
            _emsHost = candidates[0];
            EmsHostBox.Text = _emsHost;
            StatusText.Text = candidates.Count == 1
                ? $"Found EMS server at {_emsHost}"
                : $"Found {candidates.Count} EMS server candidates -- pick one or edit the host field.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Scan failed: {ex.Message}";
        }
        finally
        {
            ScanButton.IsEnabled = true;
        }
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        var hostText = EmsHostBox.Text?.Trim();
        if (string.IsNullOrEmpty(hostText))
        {
            StatusText.Text = "Enter an EMS host (ip:port) before logging in.";
            return;
        }
        // The host is stored before the login attempt, so it stays in effect for adoption even if
        // login fails.
        _emsHost = hostText;

        StatusText.Text = "Logging in...";
        LoginButton.IsEnabled = false;
        try
        {
            // The three calls run in order: the login token is needed for the project id, and both
            // are needed for the OLT list. If any step fails, the list keeps whatever it held
            // before.
            _token = await _emsClient.LoginAsync(_emsHost, EmailBox.Text, PasswordBox.Password);
            var projectId = await _emsClient.GetDefaultProjectIdAsync(_emsHost, _token);
            var olts = await _emsClient.GetOltListAsync(_emsHost, _token, projectId);
            OltListView.ItemsSource = olts;
            StatusText.Text = $"Found {olts.Count} OLT(s).";
        }
        catch (FenvorixEmsLoginException ex)
        {
            StatusText.Text = $"Login failed: {ex.Message}";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Login failed: {ex.Message}";
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private async void AdoptButton_Click(object sender, RoutedEventArgs e)
    {
        if (OltListView.SelectedItem is not FenvorixOltRecord olt || _emsHost is null)
        {
            return;
        }
        // The state must equal "Online" exactly, using an ordinal, case-sensitive comparison, so
        // any other text blocks the adopt request.
        if (olt.State != "Online")
        {
            StatusText.Text = $"Cannot adopt: device state is '{olt.State}', not Online.";
            return;
        }

        AdoptButton.IsEnabled = false;
        try
        {
            // The site id is read on every adopt click. When none is stored, the thrown exception
            // is caught below and shown as an adopt failure.
            if (_credentialStore.LoadSiteId() is not { } siteId)
            {
                throw new InvalidOperationException("No site selected -- cannot queue adoption without a site_id.");
            }
            var result = await _adoptClient.AdoptAsync(olt, "olt_ems", _emsHost, siteId);
            StatusText.Text = result.Success
                ? $"Adopted successfully. device.id={result.DeviceId}"
                : $"Adopt failed: {result.Error}";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Adopt failed: {ex.Message}";
        }
        finally
        {
            AdoptButton.IsEnabled = true;
        }
    }

    private async void ListOnuButton_Click(object sender, RoutedEventArgs e)
    {
        if (OltListView.SelectedItem is not FenvorixOltRecord selectedOlt
            || _emsHost is null
            || _token is null)
        {
            StatusText.Text = "Select an OLT (after logging in) before listing its ONUs.";
            return;
        }

        StatusText.Text = "Listing ONUs...";
        ListOnuButton.IsEnabled = false;
        try
        {
            // ONUs are requested by the selected OLT's SysMac, using the token from the most
            // recent login.
            var onus = await _emsClient.GetOnuListAsync(_emsHost, _token, selectedOlt.SysMac);
            OnuListView.ItemsSource = onus;
            StatusText.Text = $"Found {onus.Count} ONU(s) on OLT {selectedOlt.SysHostName}.";
        }
        catch (FenvorixEmsLoginException ex)
        {
            StatusText.Text = $"Listing ONUs failed: {ex.Message}";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Listing ONUs failed: {ex.Message}";
        }
        finally
        {
            ListOnuButton.IsEnabled = true;
        }
    }

    private async void AdoptOnuButton_Click(object sender, RoutedEventArgs e)
    {
        if (OnuListView.SelectedItem is not FenvorixOnuRecord onu || _emsHost is null)
        {
            StatusText.Text = "Select an ONU (after listing) before adopting it.";
            return;
        }
        // Mirror OLT adoption: only Working ONUs are queued -- never an
        // offline/unregistered ONU.
        if (!onu.IsWorking)
        {
            StatusText.Text = $"Cannot adopt: ONU phase status is '{onu.PhaseStatus}', not Working.";
            return;
        }

        AdoptOnuButton.IsEnabled = false;
        try
        {
            if (_credentialStore.LoadSiteId() is not { } siteId)
            {
                throw new InvalidOperationException("No site selected -- cannot queue adoption without a site_id.");
            }
            // The adopt service takes an OLT record, so the ONU is first converted into one by the
            // builder below and sent with the "onu_ems" kind.
            var snapshot = BuildOnuAdoptRecordForTests(onu);
            var result = await _adoptClient.AdoptAsync(snapshot, "onu_ems", _emsHost, siteId);
            StatusText.Text = result.Success
                ? $"Adopted successfully. device.id={result.DeviceId}"
                : $"Adopt failed: {result.Error}";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Adopt failed: {ex.Message}";
        }
        finally
        {
            AdoptOnuButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds the <see cref="FenvorixOltRecord"/> handed to the adopt
    /// service for an ONU adopt: a synthetic MAC, a host name made of the
    /// parent OLT's MAC and the ONU's frame/slot/PON position, state
    /// "Online" and the ONU model.
    /// </summary>
    internal static FenvorixOltRecord BuildOnuAdoptRecordForTests(FenvorixOnuRecord onu)
    {
        // Example: an ONU at frame 1, slot 2, PON type 0, PON 3, ONU 5 gets the host name "ONU ",
        // then the OLT MAC, then " F1/S2/T0/P3/O5". The third constructor argument is an empty
        // string.
        return new FenvorixOltRecord(
            onu.SyntheticMac(),
            $"ONU {onu.OltMac} F{onu.AuthFrame}/S{onu.AuthSlot}/T{onu.AuthPonType}/P{onu.AuthPon}/O{onu.AuthOnu}",
            string.Empty,
            "Online",
            onu.OnuModel);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
