/*
 * Loads recordings from every NVR's cameras and shows them in one CrossChannelTimelineView, as
 * rows for the last 24 hours and as a 14-day calendar. On Loaded, one search range is worked out
 * that covers both views. LoadAllChannelsAsync builds one TimelineChannel per camera over that
 * range, and the same list is passed to both view calls. The status text shows loading, an empty
 * result, or the type of the exception.
 */
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;
using System.Windows;
using System.Windows.Controls;

namespace ZaltaTro.App.Windows;

public partial class CrossChannelTimelineWindow : System.Windows.Window
{
    private readonly INvrClient _nvrClient;
    private readonly CrossChannelTimelineView _view;
    /// <summary>
    /// The calendar covers 14 days, ending with today and including it.
    /// </summary>
    private const int CalendarDays = 14;
    private static readonly TimeSpan RowsWindow = TimeSpan.FromHours(24);

    public CrossChannelTimelineWindow(INvrClient nvrClient, LocaleCatalog locale)
    {
        InitializeComponent();
        _nvrClient = nvrClient;
        _view = new CrossChannelTimelineView(locale);
        ViewHost.Content = _view;
        Loaded += CrossChannelTimelineWindow_Loaded;
    }

    private async void CrossChannelTimelineWindow_Loaded(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "Loading recordings across every NVR...";

        try
        {
            DateTime windowEnd = DateTime.Now;
            DateTime windowStart = windowEnd - RowsWindow;

            DateOnly lastDay = DateOnly.FromDateTime(windowEnd);
            // If today is the 20th, firstDay is the 20th minus 13 days, the 7th, which gives 14
            // days in all.
            DateOnly firstDay = lastDay.AddDays(-(CalendarDays - 1));
            // Loading starts at midnight of the first calendar day. That range also holds the
            // 24-hour rows, so one set of searches serves both views.
            DateTime loadFrom = firstDay.ToDateTime(TimeOnly.MinValue);

            List<TimelineChannel> channels = await LoadAllChannelsAsync(loadFrom, windowEnd);
            _view.Show(channels, windowStart, windowEnd);
            _view.ShowCalendar(channels, firstDay, lastDay);
            StatusText.Text = channels.Count == 0
                ? "No NVRs reported any channels."
                : string.Empty;
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not load the cross-channel timeline ({ex.GetType().Name}).";
        }
    }

    /// <summary>
    /// Iterates every NVR and, for each, that NVR's cameras. Per-NVR / per-channel failures are
    /// skipped rather than failing the whole view—one offline NVR shouldn't blank the rest of the
    /// cross-channel comparison.
    /// </summary>
    private async Task<List<TimelineChannel>> LoadAllChannelsAsync(DateTime windowStart, DateTime windowEnd)
    {
        List<TimelineChannel> result = [];
        // A failure to list NVRs is not caught here; it reaches the Loaded handler, which shows
        // the exception type.
        IReadOnlyList<NvrDevice> nvrs = await _nvrClient.GetNvrListAsync();
        foreach (NvrDevice nvr in nvrs)
        {
            IReadOnlyList<Core.Fleet.FleetDevice> cameras;
            try
            {
                cameras = await _nvrClient.GetChildCamerasAsync(nvr.Id);
            }
            catch
            {
                continue;
            }

            for (int i = 0; i < cameras.Count; i++)
            {
                Core.Fleet.FleetDevice camera = cameras[i];
                int channelNumber = NvrChannelLabel.NumberFor(i, camera.Name, camera.NvrChannelNumber);
                // The label puts the NVR name first, so cameras from different NVRs can be told
                // apart.
                string label = $"{nvr.Name} · {NvrChannelLabel.For(i, camera.Name, camera.NvrChannelNumber)}";
                IReadOnlyList<NvrRecordingFile> files = [];
                try
                {
                    NvrRecordingSearchResult search = await _nvrClient.SearchRecordingsAsync(
                        nvr.Id, channelNumber, windowStart, windowEnd);
                    files = search.Files;
                }
                catch
                {
                    // Single channel search failures shouldn't blank the whole timeline.
                }

                // A channel whose search failed is still added, with no files, so its camera still
                // gets a row.
                result.Add(new TimelineChannel(camera.Id, label, files));
            }
        }

        return result;
    }
}
