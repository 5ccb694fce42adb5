/*
 * Runs an asynchronous operation of this tab while showing a busy indicator and blocking the tab's
 * load, save, push and other action buttons. RunBusyAsync shows BusyBar and disables a fixed set
 * of buttons, awaits the supplied delegate, then hides the bar and re-enables the same buttons in
 * a finally block. The only other state it reads is _selectedConfigTemplate, which decides whether
 * the config-template save and delete buttons come back enabled.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace ZaltaTro.App.Tabs;

public partial class ApConfigTab
{
    /// <summary>
    /// The returned task completes only after action's task does. Any exception from action reaches
    /// the caller after the finally block has restored the bar and buttons.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action)
    {
        // The bar and buttons change before the first await, so they are updated synchronously as
        // soon as the method is called and before any of action's work starts. While the operation
        // is pending, none of these buttons can start another one.
        BusyBar.Visibility = Visibility.Visible;
        LoadButton.IsEnabled = false;
        PushTabConfigButton.IsEnabled = false;
        ChangePasswordButton.IsEnabled = false;
        PushSsidButton.IsEnabled = false;
        PushSecurityButton.IsEnabled = false;
        LoadMacConfigButton.IsEnabled = false;
        PushRadioButton.IsEnabled = false;
        PushNetworkButton.IsEnabled = false;
        PushMeshButton.IsEnabled = false;
        LoadGuestWifiButton.IsEnabled = false;
        SaveGuestWifiButton.IsEnabled = false;
        LoadWifiAdvButton.IsEnabled = false;
        SaveWifiAdvButton.IsEnabled = false;
        LoadWpsButton.IsEnabled = false;
        SaveWpsButton.IsEnabled = false;
        LoadCountryCodeButton.IsEnabled = false;
        SaveCountryCodeButton.IsEnabled = false;
        LoadRoamingButton.IsEnabled = false;
        SaveRoamingButton.IsEnabled = false;
        LoadSubApsButton.IsEnabled = false;
        LoadApWifiButton.IsEnabled = false;
        PushApWifiButton.IsEnabled = false;
        RevertApWifiButton.IsEnabled = false;
        RenameApButton.IsEnabled = false;
        RebootApButton.IsEnabled = false;
        BatchRebootButton.IsEnabled = false;
        EnableRebootScheduleButton.IsEnabled = false;
        DisableRebootScheduleButton.IsEnabled = false;
        LoadTemplatesButton.IsEnabled = false;
        NewTemplateButton.IsEnabled = false;
        SaveTemplateButton.IsEnabled = false;
        DeleteTemplateButton.IsEnabled = false;
        LoadApplyApsButton.IsEnabled = false;
        ApplyTemplateButton.IsEnabled = false;
        RenameAcButton.IsEnabled = false;
        EnableRemoteLoginButton.IsEnabled = false;
        DisableRemoteLoginButton.IsEnabled = false;
        LoadConfigTemplatesButton.IsEnabled = false;
        NewConfigTemplateButton.IsEnabled = false;
        ApplyConfigTemplateButton.IsEnabled = false;
        LoadWifiButton.IsEnabled = false;
        SaveWifiButton.IsEnabled = false;
        SaveConfigTemplateButton.IsEnabled = false;
        DeleteConfigTemplateButton.IsEnabled = false;
        LoadIpFilterButton.IsEnabled = false;
        SaveIpFilterButton.IsEnabled = false;
        LoadMacFilterButton.IsEnabled = false;
        SaveMacFilterButton.IsEnabled = false;
        LoadUrlFilterButton.IsEnabled = false;
        SaveUrlFilterButton.IsEnabled = false;
        LoadRateLimitButton.IsEnabled = false;
        SaveRateLimitButton.IsEnabled = false;
        LoadMeshButton.IsEnabled = false;
        SaveMeshButton.IsEnabled = false;
        LoadQosButton.IsEnabled = false;
        SaveQosButton.IsEnabled = false;
        LoadVpnButton.IsEnabled = false;
        AddVpnButton.IsEnabled = false;
        LoadPortalConfigButton.IsEnabled = false;
        SavePortalConfigButton.IsEnabled = false;
        try
        {
            // When called from the UI thread, this await resumes on the WPF dispatcher context.
            // The finally block's control updates therefore run back on that thread.
            await action();
        }
        finally
        {
            // This runs whether action completes, throws or is canceled. Earlier enabled states
            // are not saved. Each button disabled above is set back to true here, except the two
            // config-template buttons below, so a button that other code had disabled before the
            // call comes out enabled.
            BusyBar.Visibility = Visibility.Collapsed;
            LoadButton.IsEnabled = true;
            PushTabConfigButton.IsEnabled = true;
            ChangePasswordButton.IsEnabled = true;
            PushSsidButton.IsEnabled = true;
            PushSecurityButton.IsEnabled = true;
            LoadMacConfigButton.IsEnabled = true;
            PushRadioButton.IsEnabled = true;
            PushNetworkButton.IsEnabled = true;
            PushMeshButton.IsEnabled = true;
            LoadGuestWifiButton.IsEnabled = true;
            SaveGuestWifiButton.IsEnabled = true;
            LoadWifiAdvButton.IsEnabled = true;
            SaveWifiAdvButton.IsEnabled = true;
            LoadWpsButton.IsEnabled = true;
            SaveWpsButton.IsEnabled = true;
            LoadCountryCodeButton.IsEnabled = true;
            SaveCountryCodeButton.IsEnabled = true;
            LoadRoamingButton.IsEnabled = true;
            SaveRoamingButton.IsEnabled = true;
            LoadSubApsButton.IsEnabled = true;
            LoadApWifiButton.IsEnabled = true;
            PushApWifiButton.IsEnabled = true;
            RevertApWifiButton.IsEnabled = true;
            RenameApButton.IsEnabled = true;
            RebootApButton.IsEnabled = true;
            BatchRebootButton.IsEnabled = true;
            EnableRebootScheduleButton.IsEnabled = true;
            DisableRebootScheduleButton.IsEnabled = true;
            LoadTemplatesButton.IsEnabled = true;
            NewTemplateButton.IsEnabled = true;
            SaveTemplateButton.IsEnabled = true;
            DeleteTemplateButton.IsEnabled = true;
            LoadApplyApsButton.IsEnabled = true;
            ApplyTemplateButton.IsEnabled = true;
            RenameAcButton.IsEnabled = true;
            EnableRemoteLoginButton.IsEnabled = true;
            DisableRemoteLoginButton.IsEnabled = true;
            LoadConfigTemplatesButton.IsEnabled = true;
            NewConfigTemplateButton.IsEnabled = true;
            ApplyConfigTemplateButton.IsEnabled = true;
            LoadWifiButton.IsEnabled = true;
            SaveWifiButton.IsEnabled = true;
            // With no template selected, the null-conditional yields null and ?? gives true, so
            // Save and Delete are enabled. With a selected template whose CanEdit is false, both
            // stay disabled after every busy operation, not only template ones.
            var canEditConfigTemplate = _selectedConfigTemplate?.CanEdit ?? true;
            SaveConfigTemplateButton.IsEnabled = canEditConfigTemplate;
            DeleteConfigTemplateButton.IsEnabled = canEditConfigTemplate;
            LoadIpFilterButton.IsEnabled = true;
            SaveIpFilterButton.IsEnabled = true;
            LoadMacFilterButton.IsEnabled = true;
            SaveMacFilterButton.IsEnabled = true;
            LoadUrlFilterButton.IsEnabled = true;
            SaveUrlFilterButton.IsEnabled = true;
            LoadRateLimitButton.IsEnabled = true;
            SaveRateLimitButton.IsEnabled = true;
            LoadMeshButton.IsEnabled = true;
            SaveMeshButton.IsEnabled = true;
            LoadQosButton.IsEnabled = true;
            SaveQosButton.IsEnabled = true;
            LoadVpnButton.IsEnabled = true;
            AddVpnButton.IsEnabled = true;
            LoadPortalConfigButton.IsEnabled = true;
            SavePortalConfigButton.IsEnabled = true;
        }
    }
}
