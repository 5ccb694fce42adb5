/*
 * Shows an NVR's user list in a window. The constructor sets the title and hooks LoadAsync to the
 * Loaded event. LoadAsync fetches the users through the NVR client, binds them to the panel, and
 * then shows either the load time or the collected error messages in the status line. Only
 * NvrException and HttpRequestException are caught.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

/// <summary>Read-only NVR user browser.</summary>
public partial class NvrUsersWindow : Window
{
    private readonly INvrClient _nvrClient;
    private readonly NvrDevice _nvr;
    private readonly LocaleCatalog _locale;

    public NvrUsersWindow(INvrClient nvrClient, NvrDevice nvr, LocaleCatalog locale)
    {
        InitializeComponent();
        _nvrClient = nvrClient;
        _nvr = nvr;
        _locale = locale;
        TitleText.Text = string.Format(_locale.Get("nvrUsers.title"), nvr.Name, nvr.Id);
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        StatusText.Text = _locale.Get("nvrSystemInfo.loading");

        var errors = new List<string>();
        // Starts as an empty list so that a failed fetch still binds an empty source and shows the
        // empty-state text.
        IReadOnlyList<NvrAlarmInfoRow> users = Array.Empty<NvrAlarmInfoRow>();

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control assignments that
            // follow need.
            users = await _nvrClient.GetUsersAsync(_nvr.Id).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is NvrException or HttpRequestException)
        {
            errors.Add(ex.Message);
        }

        UsersPanel.ItemsSource = users;
        UsersEmptyText.Visibility = users.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // On failure the status shows the partial-load message with the exception messages joined
        // by "; " instead of a timestamp.
        StatusText.Text = errors.Count == 0
            ? string.Format(_locale.Get("nvrSystemInfo.loadedAt"), DateTime.Now.ToShortTimeString())
            : string.Format(_locale.Get("nvrSystemInfo.partialLoad"), string.Join("; ", errors));
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
