namespace ZaltaTro.Core.Content;

/// <summary>One node in the Help Centre's two-level category sidebar. Products
/// are grouped by <c>group_name</c> (e.g. "Hubs & Monitors", "Sensors &
/// Controllers"), and within each group further split by <c>category_name</c>
/// ("Installation Guides", "Confirmed Software", "User Manuals", &hellip;).
/// <para>
/// Clicking a top-level (group) node filters by group alone, and clicking a
/// leaf (category) node filters by <c>category_name</c>.
/// </para>
/// <para>Leaf nodes have an empty <see cref="Children"/> collection; top-level
/// group nodes hold their categories. This avoids a separate
/// "which level is selected" discriminator.</para>
/// </summary>
public sealed record HelpCategoryNode(
    string Key,          // Stable unique key (group label for top-level,
                         // group label + "|" + category label for leaf).
    string Label,        // Display text.
    int Count,            // Top-level: sum of children; leaf: count of matching docs.
    IReadOnlyList<HelpCategoryNode> Children)
{
    /// <summary>Creates a leaf node whose key is prefixed with its group key, so a
    /// category name appearing in more than one group does not collide.</summary>
    public static HelpCategoryNode Leaf(string groupKey, string label, int count)
        => new HelpCategoryNode(groupKey + "|" + label, label, count, Array.Empty<HelpCategoryNode>());
}

/// <summary>
/// Builds and filters the two-level sidebar. Build and Filter apply the same blank-to-label
/// fallbacks, so a node's Label passed back into Filter selects exactly the products counted under
/// it.
/// </summary>
public static class HelpCategoryTreeBuilder
{
    /// <summary>Label used on the group that gathers products lacking a
    /// <c>group_name</c>.</summary>
    public const string UngroupedLabel = "🔧 Accessories & Other";

    /// <summary>Label used on the leaf row that gathers products lacking a
    /// <c>category_name</c> (or where it is blank).</summary>
    public const string UncategorizedLabel = "Uncategorized";

    /// <summary>Groups products by <c>group_name</c> (falling back to
    /// <see cref="UngroupedLabel"/>) and then by <c>category_name</c> within each
    /// group (falling back to <see cref="UncategorizedLabel"/>), counting
    /// documents at both levels. Groups are ordered by descending count, then
    /// alphabetically; children are ordered alphabetically.</summary>
    public static IReadOnlyList<HelpCategoryNode> Build(IEnumerable<HelpProduct> products)
    {
        // A null sequence yields an empty tree rather than throwing. An empty sequence also yields
        // an empty tree.
        if (products is null) return Array.Empty<HelpCategoryNode>();

        var groupCounts = new Dictionary<string, Dictionary<string, int>>();
        foreach (var product in products)
        {
            // Empty or null group names fold into UngroupedLabel. A product whose group_name
            // literally equals that label merges into the same node.
            var g = string.IsNullOrEmpty(product.GroupName) ? UngroupedLabel : product.GroupName;
            var c = string.IsNullOrEmpty(product.CategoryName) ? UncategorizedLabel : product.CategoryName;
            if (!groupCounts.TryGetValue(g, out var cats))
            {
                cats = new Dictionary<string, int>();
                groupCounts[g] = cats;
            }
            // GetValueOrDefault yields 0 for a new category, so the first product counts as 1. For
            // example, three products in "Hubs" with categories A, A, B give A=2, B=1.
            cats[c] = cats.GetValueOrDefault(c) + 1;
        }

        var groups = new List<HelpCategoryNode>();
        foreach (var (groupLabel, cats) in groupCounts)
        {
            // The group count is the sum of its leaf counts, so the sidebar's totals at both
            // levels always agree.
            int groupTotal = cats.Values.Sum();
            var children = cats
                .Select(kv => HelpCategoryNode.Leaf(groupLabel, kv.Key, kv.Value))
                .OrderBy(c => c.Label, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A group's Key is its bare label. Leaf keys add "|label", so a category named like a
            // group cannot collide with it.
            groups.Add(new HelpCategoryNode(groupLabel, groupLabel, groupTotal, children));
        }

        // Top-level order: descending count, then alphabetical.
        return groups
            .OrderByDescending(n => n.Count)
            .ThenBy(n => n.Label, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Total document (product) count across the whole tree — equals
    /// <c>products.Count</c> in normal use.</summary>
    public static int TotalCount(IReadOnlyList<HelpCategoryNode> tree)
        => tree.Sum(n => n.Count);

    /// <summary>Filters the loaded product list to one node. When
    /// <paramref name="categoryLabel"/> is set, products are filtered by category
    /// (within <paramref name="groupLabel"/> when that is also set);
    /// otherwise, when <paramref name="groupLabel"/> is set, by group. Passing
    /// null or empty for both returns every product.</summary>
    public static IReadOnlyList<HelpProduct> Filter(
        IEnumerable<HelpProduct> products,
        string? groupLabel,
        string? categoryLabel)
    {
        if (products is null) return Array.Empty<HelpProduct>();
        // Category takes precedence; a group label passed alongside a category narrows the match
        // to that group. Without a group label, matching is by category across every group.
        if (!string.IsNullOrEmpty(categoryLabel))
        {
            // Leaf: a doc with a missing category counts as "Uncategorized"
            // rather than under any populated category.
            return products
                .Where(p => CategoryMatches(p, categoryLabel)
                    && (string.IsNullOrEmpty(groupLabel) || GroupMatches(p, groupLabel)))
                .ToList();
        }
        if (!string.IsNullOrEmpty(groupLabel))
        {
            // Top-level group only: passes every doc in the group, regardless
            // of its category cell.
            return products
                .Where(p => GroupMatches(p, groupLabel))
                .ToList();
        }
        // Returns a fresh list, so callers can hold or mutate it without affecting the source.
        return products.ToList();
    }

    private static bool GroupMatches(HelpProduct product, string groupLabel)
    {
        var value = string.IsNullOrEmpty(product.GroupName) ? UngroupedLabel : product.GroupName;
        // Matching is Ordinal and case-sensitive, while Build sorts case-insensitively. Labels
        // must be passed back exactly as produced.
        return string.Equals(value, groupLabel, StringComparison.Ordinal);
    }

    private static bool CategoryMatches(HelpProduct product, string categoryLabel)
    {
        var value = string.IsNullOrEmpty(product.CategoryName) ? UncategorizedLabel : product.CategoryName;
        return string.Equals(value, categoryLabel, StringComparison.Ordinal);
    }
}
