/*
 * Shows the alert bell badge with the uncleared-alert count, or collapses it when the count is
 * zero or negative.
 */
using System.Windows.Media.Animation;
using ZaltaTro.Core.Admin;
using ZaltaTro.Core.Alerts;

namespace ZaltaTro.App;

public partial class MainShellWindow
{
    private void UpdateAlertBellBadge(int unclearedCount)
    {
        if (unclearedCount > 0)
        {
            // Counts above 99 read "99+", so 150 shows "99+" while 42 shows "42".
            AlertBellBadgeText.Text = unclearedCount > 99 ? "99+" : unclearedCount.ToString();
            AlertBellBadge.Visibility = System.Windows.Visibility.Visible;
        }
        else
        {
            AlertBellBadge.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
