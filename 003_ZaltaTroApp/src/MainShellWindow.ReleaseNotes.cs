/*
 * Shows a banner for release notes the current account has not dismissed. ShowReleaseNotesBanner
 * filters the manifest's entries through the dismiss store under _releaseNotesAccountKey. The
 * dismiss handlers record dismissals in the store and trim the pending list. Every change ends in
 * RenderReleaseNotesBanner, which draws the banner from the pending list and the expanded flag.
 */
using System.Text.Json;
using ZaltaTro.Core.Updates;

namespace ZaltaTro.App;

public partial class MainShellWindow
{
    public void ShowReleaseNotesBanner(IReadOnlyList<ReleaseNoteEntry> pendingFromManifest)
    {
        _releaseNotesPending = _releaseNotesDismissStore
            .FilterUndismissed(_releaseNotesAccountKey, pendingFromManifest)
            .ToList();
        RenderReleaseNotesBanner();
    }

    private void RenderReleaseNotesBanner()
    {
        if (_releaseNotesPending.Count == 0)
        {
            ReleaseNotesBannerBorder.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        ReleaseNotesBannerBorder.Visibility = System.Windows.Visibility.Visible;
        // One pending note names its version, while several show the count; for example, 3 notes
        // format the multiple-summary text with 3.
        ReleaseNotesSummaryText.Text = _releaseNotesPending.Count == 1
            ? string.Format(_locale.Get("appUpdate.releaseNotesSummarySingle"), _releaseNotesPending[0].Version)
            : string.Format(_locale.Get("appUpdate.releaseNotesSummaryMultiple"), _releaseNotesPending.Count);
        ReleaseNotesDetailList.ItemsSource = _releaseNotesPending;
        // Details stay collapsed until the summary row toggles _releaseNotesExpanded, and the flag
        // is kept when notes are dismissed.
        ReleaseNotesDetailScroll.Visibility = _releaseNotesExpanded
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        ReleaseNotesChevron.Text = _releaseNotesExpanded ? "▾" : "▸";
    }

    private void ReleaseNotesSummaryRow_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _releaseNotesExpanded = !_releaseNotesExpanded;
        RenderReleaseNotesBanner();
    }

    private void ReleaseNotesDismissOne_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The version to dismiss comes from the element's string Tag; anything else is ignored.
        if (sender is not System.Windows.FrameworkElement fe || fe.Tag is not string version)
        {
            return;
        }
        _releaseNotesDismissStore.DismissVersion(_releaseNotesAccountKey, version);
        // Every pending entry with that version is removed, not just the first.
        _releaseNotesPending = _releaseNotesPending.Where(n => n.Version != version).ToList();
        RenderReleaseNotesBanner();
    }

    private void ReleaseNotesDismissAllButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The versions are taken from the pending list before that list is replaced by an empty
        // one.
        _releaseNotesDismissStore.DismissAll(
            _releaseNotesAccountKey,
            _releaseNotesPending.Select(n => n.Version));
        _releaseNotesPending = new List<ReleaseNoteEntry>();
        RenderReleaseNotesBanner();
    }
}
