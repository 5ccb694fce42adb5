namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Positions topology nodes on a tree diagram, one row per depth level.
/// </summary>
public static class TopologyLayout
{
    /// <summary>Vertical gap between depth rows, in canvas units.</summary>
    public const double RowHeight = 140;

    /// <summary>Horizontal gap between siblings in the same row.</summary>
    public const double ColumnWidth = 160;

    /// <summary>Node radius, shared with the renderer so hit-testing and drawing agree.</summary>
    public const double NodeRadius = 28;

    /// <summary>The row label for a depth level; "Other" for an unknown level.</summary>
    public static string RowLabelFor(int level)
        => RowLabels.TryGetValue(level, out var label) ? label : "Other";

    /// <summary>Row-label vocabulary, by depth level.</summary>
    public static readonly IReadOnlyDictionary<int, string> RowLabels = new Dictionary<int, string>
    {
        [0] = "Gateway/OLT",
        [1] = "Switch/WLC",
        [2] = "Wireless AP",
        [3] = "NVR",
        [4] = "Camera/ONU",
        [5] = "Other",
    };

    /// <summary>Lower bound on the dashboard zoom.</summary>
    public const double MinZoom = 0.1;

    /// <summary>Upper bound on the dashboard zoom.</summary>
    public const double MaxZoom = 2.0;

    /// <summary>The largest fit zoom (100%), so a small topology isn't pointlessly blown up.</summary>
    public const double MaxFitZoom = 1.0;

    /// <summary>Positions every node: row r (depth r) sits at a height of (r+1)*RowHeight,
    /// and the nodes of a row are spread ColumnWidth apart, centred across a width of
    /// (widest row size)*ColumnWidth. Empty input yields an empty list.</summary>
    public static IReadOnlyList<PositionedNode> Compute(IReadOnlyList<TopologyNode> nodes)
    {
        var positioned = new List<PositionedNode>();
        if (nodes.Count == 0) return positioned;
        // Rows are ordered by level but keyed by the levels present, so a missing level leaves its
        // vertical gap empty.
        var rows = nodes.GroupBy(n => n.Level).OrderBy(g => g.Key).ToList();
        // Nodes keep their input order within a row.
        var widestRow = Math.Max(1, rows.Max(g => g.Count()));
        var canvasWidth = widestRow * ColumnWidth;
        foreach (var row in rows)
        {
            var level = row.Key;
            var members = row.ToList();
            // Row 0 sits one RowHeight down so the top row is not flush with the canvas edge.
            var y = (level + 1) * RowHeight;
            var rowWidth = members.Count * ColumnWidth;
            // Centres the row within the widest row and offsets by half a column so X is the node
            // centre. Example: widest 4 (640 wide), row of 2 (320) gives startX 160 + 80 = 240,
            // then 400.
            var startX = (canvasWidth - rowWidth) / 2 + ColumnWidth / 2;
            for (var i = 0; i < members.Count; i++)
                positioned.Add(new PositionedNode(members[i], startX + i * ColumnWidth, y));
        }
        return positioned;
    }

    /// <summary>The size of the canvas the positioned nodes occupy: the largest X plus
    /// ColumnWidth wide and the largest Y plus RowHeight tall. Empty input yields one
    /// ColumnWidth * RowHeight cell so the fit math never divides by zero.</summary>
    public static (double Width, double Height) CanvasSize(IReadOnlyList<PositionedNode> positioned)
    {
        // A one-cell canvas keeps later width and height divisions non-zero for an empty diagram.
        if (positioned.Count == 0) return (ColumnWidth, RowHeight);
        var maxX = positioned.Max(p => p.X);
        var maxY = positioned.Max(p => p.Y);
        // Adds a full column and row past the last centre, leaving margin beyond the node radius
        // on the right and bottom.
        return (maxX + ColumnWidth, maxY + RowHeight);
    }

    /// <summary>"Fit to view": the largest zoom in
    /// [<see cref="MinZoom"/>, <see cref="MaxFitZoom"/>] that keeps the whole canvas on
    /// screen. The canvas never grows past 100%. When even MinZoom is too large the zoom
    /// clamps to that floor and <see cref="TopologyFit.FitsEntirely"/> is false. Sizes
    /// that aren't finite and positive yield a zoom of 1 that doesn't fit.</summary>
    public static TopologyFit ComputeFit(
        double contentWidth, double contentHeight, double viewportWidth, double viewportHeight)
    {
        // Zero, negative, NaN or infinite sizes would give a meaningless or infinite ratio, so
        // they short-circuit.
        if (!IsMeasurable(contentWidth) || !IsMeasurable(contentHeight)
            || !IsMeasurable(viewportWidth) || !IsMeasurable(viewportHeight))
        {
            return new TopologyFit(Scale: 1.0, FitsEntirely: false);
        }

        // The tighter axis decides. Example: content 1600x700 in an 800x700 viewport gives
        // min(0.5, 1.0) = 0.5.
        var raw = Math.Min(viewportWidth / contentWidth, viewportHeight / contentHeight);
        // The ceiling is MaxFitZoom rather than MaxZoom, so small diagrams stay at 100% instead of
        // being enlarged.
        var scale = Math.Clamp(raw, MinZoom, MaxFitZoom);
        // Compares the unclamped ratio: below MinZoom the clamped scale still overflows the
        // viewport.
        return new TopologyFit(Scale: scale, FitsEntirely: raw >= MinZoom);
    }

    /// <summary>Pan offset along one axis. Content that already fits needs no pan (0);
    /// content larger than the viewport returns half the overflow.</summary>
    public static double CentringOffset(double scaledContentExtent, double viewportExtent)
    {
        if (!IsMeasurable(scaledContentExtent) || !IsMeasurable(viewportExtent))
            return 0;
        // Example: scaled width 1000 in an 800 viewport gives 100, half the overflow.
        return scaledContentExtent <= viewportExtent
            ? 0
            : (scaledContentExtent - viewportExtent) / 2;
    }

    private static bool IsMeasurable(double value) => double.IsFinite(value) && value > 0;
}

/// <summary>The "fit to view" result: the zoom, and whether the whole canvas
/// fits on screen at that zoom.</summary>
public readonly record struct TopologyFit(double Scale, bool FitsEntirely);

/// <summary>A node with assigned dashboard coordinates.</summary>
public record PositionedNode(TopologyNode Node, double X, double Y);
