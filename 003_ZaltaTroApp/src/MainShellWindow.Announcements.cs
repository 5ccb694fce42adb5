/*
 * Keeps the announcement banner in step with an in-memory list of active announcements and a
 * collapsed/expanded flag. Loading fills the list from the announcements client, the dismiss
 * buttons shrink it, and the toggle flips the flag. Each of these paths ends in
 * UpdateAnnouncementBannerVisibility, which decides what is shown from the list count and the
 * flag. The same part also loads the current user's email and sends the help button to the help
 * item.
 */
namespace ZaltaTro.App;

public partial class MainShellWindow
{
    private async System.Threading.Tasks.Task LoadAnnouncementsAsync()
    {
        if (_announcementsClient is null)
        {
            return;
        }
        // A failed HTTP request is ignored, which leaves the previous list and banner in place.
        try
        {
            var list = await _announcementsClient.GetActiveAsync();
            _activeAnnouncements = list.ToList();
            AnnouncementBannerList.ItemsSource = _activeAnnouncements;
            UpdateAnnouncementBannerVisibility();
        }
        catch (System.Net.Http.HttpRequestException)
        {
        }
    }

    private async System.Threading.Tasks.Task LoadCurrentUserEmailAsync()
    {
        if (_profileClient is null)
        {
            return;
        }
        try
        {
            var profile = await _profileClient.GetProfileAsync();
            // A null email leaves the text empty.
            CurrentUserEmailText.Text = profile.Email ?? string.Empty;
        }
        catch (System.Net.Http.HttpRequestException)
        {
        }
    }

    private void HelpTopBarButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Selecting the help item through NavList lets the normal selection handling load the help
        // content, instead of setting it here.
        NavList.SelectedItem = HelpCentreTabItem;
    }

    private void AnnouncementDismissButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The announcement Id travels in the button's Tag, and a sender without an int Tag is
        // ignored. Only the in-memory list changes here, so a later load can bring the
        // announcement back.
        if (sender is System.Windows.Controls.Button button && button.Tag is int id)
        {
            _activeAnnouncements = _activeAnnouncements.Where(a => a.Id != id).ToList();
            // Clearing ItemsSource first makes the list control rebuild its items from the new
            // list.
            AnnouncementBannerList.ItemsSource = null;
            AnnouncementBannerList.ItemsSource = _activeAnnouncements;
            UpdateAnnouncementBannerVisibility();
        }
    }

    private void AnnouncementDismissAllButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _activeAnnouncements = new List<ZaltaTro.Core.Admin.AnnouncementItem>();
        AnnouncementBannerList.ItemsSource = null;
        AnnouncementBannerList.ItemsSource = _activeAnnouncements;
        UpdateAnnouncementBannerVisibility();
    }

    private void AnnouncementExpandToggle_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Nothing else resets this flag, so the banner keeps its mode through reloads and
        // dismissals until it is toggled again.
        _announcementsExpanded = !_announcementsExpanded;
        UpdateAnnouncementBannerVisibility();
    }

    private void UpdateAnnouncementBannerVisibility()
    {
        var count = _activeAnnouncements.Count;
        // With nothing left, both banner forms are hidden, whatever the expanded flag says.
        if (count == 0)
        {
            AnnouncementCollapsedBar.Visibility = System.Windows.Visibility.Collapsed;
            AnnouncementExpandedPanel.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        if (_announcementsExpanded)
        {
            AnnouncementCollapsedBar.Visibility = System.Windows.Visibility.Collapsed;
            AnnouncementExpandedPanel.Visibility = System.Windows.Visibility.Visible;
            // Dismiss-all appears only with two or more announcements: it is hidden at 1 and shown
            // at 2.
            AnnouncementDismissAllBar.Visibility = count >= 2
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }
        else
        {
            AnnouncementExpandedPanel.Visibility = System.Windows.Visibility.Collapsed;
            AnnouncementCollapsedBar.Visibility = System.Windows.Visibility.Visible;

            // The collapsed bar shows only the first announcement. Its severity picks the
            // background, and any other value, null included, falls to the default brush.
            var first = _activeAnnouncements[0];
            AnnouncementCollapsedBar.Background = first.Severity switch
            {
                "warning" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6)),
                "critical" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)),
                "maintenance" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(99, 102, 241)),
                _ => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235)),
            };
            AnnouncementCollapsedText.Text = first.Title + " — " + first.Body;
            // The Id goes into the int Tag that AnnouncementDismissButton_Click reads.
            AnnouncementCollapsedDismissButton.Tag = first.Id;
            // The "more" text counts the announcements beyond the first, so with 3 active it
            // formats 2. It is hidden when only one exists.
            AnnouncementCollapsedMoreText.Text = "▾ " + string.Format(_locale.Get("announcementBanner.moreCount"), count - 1);
            AnnouncementCollapsedMoreText.Visibility = count > 1
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }
    }
}
