using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZaltaTro.App.Controls;

/// <summary>
/// Shared mouse-wheel scroll forwarder for panels hosting an inner scrollable list.
///
/// Listens to PreviewMouseWheel on the host element. When the first ScrollViewer inside the host cannot scroll further in the
/// wheel direction (or has nothing to scroll), the wheel delta is applied to the nearest ScrollViewer above the host instead and
/// the event is marked handled.
/// </summary>
internal static class MouseWheelForwarding
{
    public static void AttachForwarding(FrameworkElement scrollHost)
    {
        scrollHost.PreviewMouseWheel += (_, e) =>
        {
            var innerScrollViewer = FindDescendantScrollViewer(scrollHost);
            if (innerScrollViewer is null) return;
            // A list with nothing to scroll counts as at its boundary, so the wheel always reaches
            // the outer list. Positive Delta means wheel up, so the top edge is checked; negative
            // checks the bottom.
            var innerAtBoundary = innerScrollViewer.ScrollableHeight <= 0
                || (e.Delta > 0 ? innerScrollViewer.VerticalOffset <= 0
                                : innerScrollViewer.VerticalOffset >= innerScrollViewer.ScrollableHeight);
            if (!innerAtBoundary) return;
            var outerScrollViewer = FindAncestorScrollViewer(scrollHost);
            // If nothing outside can scroll, the event is left unhandled so normal handling still
            // runs.
            if (outerScrollViewer is null || outerScrollViewer.ScrollableHeight <= 0) return;
            // Marked handled so the inner ScrollViewer does not also act on the same wheel tick.
            e.Handled = true;
            // Subtracting Delta moves up on positive values; a tick of 120 from offset 300 gives
            // 180, clamped to 0 through ScrollableHeight.
            var proposed = outerScrollViewer.VerticalOffset - e.Delta;
            outerScrollViewer.ScrollToVerticalOffset(Math.Clamp(proposed, 0, outerScrollViewer.ScrollableHeight));
        };
    }

    /// <summary>
    /// Depth first, returning the first ScrollViewer found, so a nested list earlier in child order
    /// wins over later siblings.
    /// </summary>
    private static ScrollViewer? FindDescendantScrollViewer(DependencyObject root)
    {
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is ScrollViewer sv) return sv;
            var nested = FindDescendantScrollViewer(child);
            if (nested is not null) return nested;
        }
        return null;
    }

    private static ScrollViewer? FindAncestorScrollViewer(DependencyObject node)
    {
        // Starts from the parent so a host that is itself a ScrollViewer is not returned as its
        // own outer list.
        var parent = VisualTreeHelper.GetParent(node);
        while (parent is not null)
        {
            if (parent is ScrollViewer sv) return sv;
            parent = VisualTreeHelper.GetParent(parent);
        }
        return null;
    }
}
