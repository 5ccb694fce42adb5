/*
 * Window that fetches three alarm tables for one NVR channel once it loads and binds each table to
 * its own panel. All three requests start before any is awaited, so they run concurrently. Each
 * await is guarded separately, so a failed table stays empty while the others still display. The
 * status line then shows either the load time or the collected error messages.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

/// <summary>Shows the NVR alarm exception, linkage and custom tables.</summary>
public partial class NvrAlarmInfoWindow : Window
{
    private readonly INvrClient _nvrClient;
    private readonly LocaleCatalog _locale;
    private readonly int _nvrId;
    private readonly int _channelId;

    public NvrAlarmInfoWindow(
        INvrClient nvrClient,
        LocaleCatalog locale,
        int nvrId,
        int channelId,
        string channelLabel)
    {
        InitializeComponent();
        _nvrClient = nvrClient;
        _locale = locale;
        _nvrId = nvrId;
        _channelId = channelId;

        // The channel label and numeric channel id are passed as the two format arguments of the
        // localized title.
        TitleText.Text = string.Format(_locale.Get("nvrAlarmInfo.title"), channelLabel, channelId);
        RawNoticeText.Text = _locale.Get("nvrAlarmInfo.rawNotice");

        // Loading runs from the Loaded event because a constructor cannot await.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        StatusText.Text = _locale.Get("nvrChannelInfo.loading");

        // Only the custom table is per-channel; exceptions and linkage are requested by NVR id
        // alone.
        var exceptionsTask = _nvrClient.GetAlarmExceptionsAsync(_nvrId);
        var linkageTask = _nvrClient.GetAlarmLinkageAsync(_nvrId);
        var customTask = _nvrClient.GetAlarmCustomAsync(_nvrId, _channelId);

        var errors = new List<string>();
        // Empty defaults mean a failed request binds an empty list and shows that table's
        // empty-state text.
        IReadOnlyList<NvrAlarmInfoRow> exceptions = Array.Empty<NvrAlarmInfoRow>();
        IReadOnlyList<NvrAlarmInfoRow> linkage = Array.Empty<NvrAlarmInfoRow>();
        IReadOnlyList<NvrAlarmInfoRow> custom = Array.Empty<NvrAlarmInfoRow>();

        // Only NVR, HTTP and cancellation errors are caught here; any other exception propagates
        // out of LoadAsync.
        try
        {
            exceptions = await exceptionsTask;
        }
        catch (Exception ex) when (ex is NvrException or HttpRequestException or TaskCanceledException)
        {
            errors.Add(ex.Message);
        }

        try
        {
            linkage = await linkageTask;
        }
        catch (Exception ex) when (ex is NvrException or HttpRequestException or TaskCanceledException)
        {
            errors.Add(ex.Message);
        }

        try
        {
            custom = await customTask;
        }
        catch (Exception ex) when (ex is NvrException or HttpRequestException or TaskCanceledException)
        {
            errors.Add(ex.Message);
        }

        ExceptionsPanel.ItemsSource = exceptions;
        ExceptionsEmptyText.Visibility = exceptions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        LinkagePanel.ItemsSource = linkage;
        LinkageEmptyText.Visibility = linkage.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        CustomPanel.ItemsSource = custom;
        CustomEmptyText.Visibility = custom.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Any failure switches to the partial-load message, with two failures joined as "msgA;
        // msgB"; otherwise the local short time of completion is shown.
        StatusText.Text = errors.Count == 0
            ? string.Format(_locale.Get("nvrChannelInfo.loadedAt"), DateTime.Now.ToShortTimeString())
            : string.Format(_locale.Get("nvrChannelInfo.partialLoad"), string.Join("; ", errors));
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
