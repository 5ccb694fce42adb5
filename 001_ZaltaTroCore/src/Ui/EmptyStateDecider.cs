/*
 * Picks a table's empty state from total and visible row counts, telling no data at all apart from
 * data hidden by a filter.
 */
namespace ZaltaTro.Core.Ui;

public static class EmptyStateDecider
{
    public static TableEmptyState Decide(int totalCount, int visibleCount)
    {
        if (visibleCount > 0) return TableEmptyState.None;
        // A zero or negative total counts as no data; total 10 with 0 visible gives NoMatch.
        if (totalCount <= 0) return TableEmptyState.NoData;
        return TableEmptyState.NoMatch;
    }

    public static TableEmptyState DecideNoFilter(int visibleCount) =>
        visibleCount > 0 ? TableEmptyState.None : TableEmptyState.NoData;
}
