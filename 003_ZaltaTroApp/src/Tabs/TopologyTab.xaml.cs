using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Realtime;
using Microsoft.Win32;

namespace ZaltaTro.App.Tabs;

/// <summary>
/// Full Topology view: summary counts, legacy/unified mode buttons, graph
/// filters, the interactive LLDP graph with zoom controls, and the Devices
/// and Links lists.
///
/// Re-fetches the graph whenever the events client receives an event. Also
/// refreshes once on Load and via the manual Refresh button.
/// </summary>
public partial class TopologyTab : UserControl, IDisposable
{
    private static readonly Brush OnlineFill = new SolidColorBrush(Color.FromRgb(26, 51, 32));
    private static readonly Brush OfflineFill = new SolidColorBrush(Color.FromRgb(71, 85, 105));
    private static readonly Brush OnlineBorder = new SolidColorBrush(Color.FromRgb(52, 211, 153));
    private static readonly Brush OfflineBorder = new SolidColorBrush(Color.FromRgb(51, 65, 85));
    private static readonly Brush CoreSwitchBorder = new SolidColorBrush(Color.FromRgb(245, 158, 11));
    private static readonly Brush UplinkEdgeBrush = new SolidColorBrush(Color.FromRgb(59, 130, 246));
    private static readonly Brush LldpEdgeBrush = new SolidColorBrush(Color.FromRgb(245, 158, 11));

    private readonly Core.Fleet.ITopologyClient _topologyClient;
    private readonly IEventsWebSocketClient _eventsClient;
    private readonly Action<DeviceEvent> _onEventReceived;
    private readonly Core.Async.TabLoadGuard _loadGuard = new();
    private bool _disposed;
    private TopologyGraph? _latestGraph;
    private bool _unifiedMode;

    // Manual zoom/pan state. The scale transform follows the fit-to-window
    // scale rather than always snapping back to 100%.
    // _userChoseZoom turns fit-to-window OFF once the user picks a zoom with
    // the slider or Reset button — and back ON via Fit to window.
    private bool _userChoseZoom;
    private bool _applyingFit; // true while ApplyFitToWindow writes the slider
                               // (guards the slider's ValueChanged from flipping
                               // _userChoseZoom during a programmatic fit)

    public TopologyTab(Core.Fleet.ITopologyClient topologyClient, IEventsWebSocketClient eventsClient)
    {
        InitializeComponent();
        _topologyClient = topologyClient;
        _eventsClient = eventsClient;

        // Each event starts a new load, so a refresh already awaiting a fetch sees its token
        // cancelled and drops its result. Only the newest request ever writes to the view. The
        // work is marshalled to the dispatcher because the events client may raise events on
        // another thread.
        _onEventReceived = _ => Dispatcher.InvokeAsync(() => RefreshAsync(_loadGuard.BeginLoad()));
        _eventsClient.EventReceived += _onEventReceived;

        Loaded += async (_, _) => await RefreshAsync(_loadGuard.BeginLoad());

        // A trackpad two-finger scroll over the device/link lists should scroll the whole window,
        // not get trapped moving rows.
        Controls.MouseWheelForwarding.AttachForwarding(NodesGrid);
        Controls.MouseWheelForwarding.AttachForwarding(EdgesGrid);
    }

    public void Dispose()
    {
        // Dispose is idempotent. The handler is unhooked once, and after that events no longer
        // trigger refreshes on this tab.
        if (_disposed) return;
        _disposed = true;
        _eventsClient.EventReceived -= _onEventReceived;
    }

    private async Task RefreshAsync(CancellationToken token)
    {
        try
        {
            var fullGraph = _unifiedMode
                ? await _topologyClient.GetUnifiedTopologyAsync()
                : await _topologyClient.GetTopologyAsync();
            // A newer refresh or mode switch has begun, so this stale graph must not overwrite
            // _latestGraph or the grids.
            if (token.IsCancellationRequested) return;
            // The unfiltered graph is kept so the filter checkboxes can re-filter it without
            // another fetch.
            _latestGraph = fullGraph;
            var view = TopologyGraphView.Build(fullGraph, OnlineOnlyCheck.IsChecked == true, ConnectedOnlyCheck.IsChecked == true);
            NodesGrid.ItemsSource = view.Graph.Nodes;
            EdgesGrid.ItemsSource = BuildEdgeRows(view.Graph);
            DrawGraph(view.Graph);
            UpdateSummaryPills(view.Graph);
            LastUpdatedText.Text = $"Last updated: {DateTime.Now:t}";
            // The mode buttons change only after a fetch succeeds, so on failure the buttons still
            // reflect the mode last shown.
            UpdateModeButtons();
        }
        catch (HttpRequestException)
        {
            // A superseded load stays silent on failure too, so it cannot stamp "Offline" over a
            // newer successful refresh.
            if (token.IsCancellationRequested) return;
            // Keep last-good data; just update the status label.
            LastUpdatedText.Text = $"Offline -- showing last known data ({DateTime.Now:t})";
        }
    }

    private void DrawGraph(TopologyGraph graph)
    {
        GraphCanvas.Children.Clear();
        // The layout places nodes by their Level. Row labels below assume each level sits at
        // (level + 1) * 140, which matches TopologyLayout's row spacing.
        var positioned = TopologyLayout.Compute(graph.Nodes);
        var (cw, ch) = TopologyLayout.CanvasSize(positioned);
        GraphCanvas.Width = cw;
        GraphCanvas.Height = ch;
        var byId = positioned.ToDictionary(p => p.Node.Id, p => p);

        foreach (var level in positioned.Select(p => p.Node.Level).Distinct())
        {
            double top = (level + 1) * 140.0;
            var label = new TextBlock
            {
                Text = TopologyLayout.RowLabelFor(level),
                Foreground = Brushes.Gray,
                FontWeight = FontWeights.SemiBold
            };
            Canvas.SetLeft(label, 4);
            // This centres the label halfway between the row and the one above. For level 0: top =
            // 140, so the label sits at 140 - 70 - 10 = 60.
            Canvas.SetTop(label, top - 140.0 / 2 - 10);
            GraphCanvas.Children.Add(label);
        }

        // Edges are added before nodes so the circles draw on top of the line ends.
        foreach (var edge in graph.Edges)
        {
            // Edges whose endpoint was removed by a filter, or never appeared in the node list,
            // are skipped rather than drawn to nowhere.
            if (!byId.TryGetValue(edge.From, out var a) || !byId.TryGetValue(edge.To, out var b))
                continue;
            // Anything that is not exactly "uplink", including a null type, is drawn as a dashed
            // LLDP-style link.
            bool uplink = edge.EdgeType == "uplink";
            var line = new Line
            {
                X1 = a.X,
                Y1 = a.Y,
                X2 = b.X,
                Y2 = b.Y,
                Stroke = uplink ? UplinkEdgeBrush : LldpEdgeBrush,
                StrokeThickness = uplink ? 3 : 2
            };
            if (!uplink) line.StrokeDashArray = [4, 3];

            var edgeTip = $"{edge.EdgeType ?? "link"}: {edge.SrcPort} -> {edge.DstPort}";
            ToolTipService.SetToolTip(line, edgeTip);
            GraphCanvas.Children.Add(line);
        }

        foreach (var item in positioned)
        {
            var n = item.Node;
            const double diameter = 56;
            var circle = new Ellipse
            {
                Width = diameter,
                Height = diameter,
                Fill = n.Online ? OnlineFill : OfflineFill,
                Stroke = n.IsCoreSwitch ? CoreSwitchBorder : (n.Online ? OnlineBorder : OfflineBorder),
                StrokeThickness = n.IsCoreSwitch ? 3 : 2
            };
            // Canvas positions refer to top-left corners, so the circle is shifted by its radius
            // to centre on the layout point. For example, X = 300 gives Left = 272.
            Canvas.SetLeft(circle, item.X - diameter / 2);
            Canvas.SetTop(circle, item.Y - diameter / 2);
            ToolTipService.SetToolTip(circle, BuildNodeTooltip(n));
            GraphCanvas.Children.Add(circle);

            var text = new TextBlock
            {
                Text = n.Label,
                FontSize = 10,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Width = 148
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            // The label is centred under the node, 148 wide, starting 74 left of the centre and 2
            // below the circle.
            Canvas.SetLeft(text, item.X - 148 / 2.0);
            Canvas.SetTop(text, item.Y + diameter / 2 + 2);
            ToolTipService.SetToolTip(text, BuildNodeTooltip(n));
            GraphCanvas.Children.Add(text);
        }

        // This runs after the canvas has been sized, because the fit scale is computed from
        // GraphCanvas.Width and Height.
        if (!_userChoseZoom) ApplyFitToWindow();
    }

    /// <summary>
    /// Computes the fit-to-window scale for the current graph and applies it,
    /// then scrolls so the graph sits centred.
    /// </summary>
    private void ApplyFitToWindow()
    {
        // SizeChanged and ValueChanged can fire during InitializeComponent, before named elements
        // are assigned.
        if (GraphScrollViewer is null || ZoomSlider is null) return;
        var fit = TopologyLayout.ComputeFit(
            GraphCanvas.Width, GraphCanvas.Height,
            GraphScrollViewer.ViewportWidth, GraphScrollViewer.ViewportHeight);
        // The flag is reset in finally so a throwing handler cannot leave later user slider moves
        // treated as programmatic.
        _applyingFit = true;
        try { ZoomSlider.Value = fit.Scale; }
        finally { _applyingFit = false; }

        // Centre the scaled graph. Layout must settle first, so the centring
        // offset is applied at Loaded priority rather than immediately.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            // The callback runs later, possibly after teardown, so the viewer is checked again.
            if (GraphScrollViewer is null) return;
            GraphScrollViewer.ScrollToHorizontalOffset(
                TopologyLayout.CentringOffset(GraphScrollViewer.ExtentWidth, GraphScrollViewer.ViewportWidth));
            GraphScrollViewer.ScrollToVerticalOffset(
                TopologyLayout.CentringOffset(GraphScrollViewer.ExtentHeight, GraphScrollViewer.ViewportHeight));
        });
    }

    private static string BuildNodeTooltip(TopologyNode node)
    {
        var lines = new List<string> { node.Label };
        if (!string.IsNullOrEmpty(node.DeviceType)) lines.Add("Type: " + node.FriendlyType);
        if (!string.IsNullOrEmpty(node.Status)) lines.Add("Status: " + node.StatusDisplay);
        lines.Add("Online: " + (node.Online ? "Yes" : "No"));
        if (node.IsCoreSwitch) lines.Add("Core switch");
        return string.Join("\n", lines);
    }

    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider's initial Value="1" raises ValueChanged during XAML load, before these fields
        // are set.
        if (GraphScaleTransform is null || ZoomPercentText is null) return;
        GraphScaleTransform.ScaleX = e.NewValue;
        GraphScaleTransform.ScaleY = e.NewValue;
        ZoomPercentText.Text = $"{e.NewValue:P0}";
        // A slider move we didn't make ourselves is the user choosing a zoom,
        // which switches fit-to-window OFF.
        if (!_applyingFit) _userChoseZoom = true;
    }

    private void ResetZoomButton_Click(object sender, RoutedEventArgs e)
    {
        // Reset deliberately means 100%, not fit — so it switches fit OFF too.
        _userChoseZoom = true;
        // Setting 1.0 when the slider is already at 1.0 raises no ValueChanged. The flag is
        // therefore set explicitly here rather than relying on the handler.
        ZoomSlider.Value = 1.0;
    }

    private void FitToWindowButton_Click(object sender, RoutedEventArgs e)
    {
        // Fit back ON: re-apply and resume auto-fitting on resize/data refresh.
        _userChoseZoom = false;
        ApplyFitToWindow();
    }

    private void GraphScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A window resize re-fits the graph unless the user has picked a zoom
        // of their own.
        if (_userChoseZoom) return;
        ApplyFitToWindow();
    }

    private async void LegacyModeButton_Click(object sender, RoutedEventArgs e)
    {
        _unifiedMode = false;
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    private async void UnifiedModeButton_Click(object sender, RoutedEventArgs e)
    {
        _unifiedMode = true;
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    /// <summary>
    /// The checkboxes re-filter the cached graph only. No fetch happens, and the "Last updated"
    /// time stays as it was.
    /// </summary>
    private void GraphFilter_Click(object sender, RoutedEventArgs e)
    {
        // Applied client-side to the graph already fetched; a fetch error
        // doesn't clobber the last-good graph, so falling back to it is safe.
        if (_latestGraph is null) return;
        var view = TopologyGraphView.Build(_latestGraph, OnlineOnlyCheck.IsChecked == true, ConnectedOnlyCheck.IsChecked == true);
        NodesGrid.ItemsSource = view.Graph.Nodes;
        EdgesGrid.ItemsSource = BuildEdgeRows(view.Graph);
        DrawGraph(view.Graph);
        UpdateSummaryPills(view.Graph);
    }

    private static IReadOnlyList<TopologyEdgeRow> BuildEdgeRows(TopologyGraph graph)
    {
        // ToDictionary throws on duplicate node ids. A graph with repeated ids fails here, and in
        // DrawGraph's byId map.
        var labelById = graph.Nodes.ToDictionary(n => n.Id, n => n.Label);
        return graph.Edges.Select(e => new TopologyEdgeRow(
            labelById.TryGetValue(e.From, out var fromLabel) ? fromLabel : e.From,
            e.From,
            labelById.TryGetValue(e.To, out var toLabel) ? toLabel : e.To,
            e.To,
            e.EdgeType,
            e.SrcPort,
            e.DstPort)).ToList();
    }

    private void UpdateSummaryPills(TopologyGraph graph)
    {
        SummaryNodesText.Text = graph.Nodes.Count.ToString();
        SummaryLinksText.Text = graph.Edges.Count.ToString();
        SummaryLldpText.Text = TopologyEdgeKind.CountLldp(graph.Edges).ToString();
    }

    private async void RefreshGraphButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync(_loadGuard.BeginLoad());
    }

    private void ExportGraphButton_Click(object sender, RoutedEventArgs e)
    {
        // A canvas that has not been laid out would produce a zero-size bitmap, which
        // RenderTargetBitmap rejects.
        if (GraphCanvas.ActualWidth <= 0 || GraphCanvas.ActualHeight <= 0)
            return; // nothing rendered yet

        var dlg = new SaveFileDialog
        {
            FileName = $"topology-{DateTime.Now:yyyyMMdd-HHmm}.png",
            Filter = "PNG files (*.png)|*.png|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

        // The bitmap is rendered at 96 DPI from ActualWidth and ActualHeight, which are the
        // canvas's unscaled size. The export is therefore always at 100% regardless of the zoom
        // slider.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)Math.Ceiling(GraphCanvas.ActualWidth),
            (int)Math.Ceiling(GraphCanvas.ActualHeight),
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(GraphCanvas);

        using var stream = System.IO.File.Create(dlg.FileName);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        encoder.Save(stream);
        LastUpdatedText.Text = $"Topology graph exported to {dlg.FileName}.";
    }

    private void UpdateModeButtons()
    {
        // Only the button for the inactive mode is enabled, so clicking the current mode cannot
        // trigger a redundant fetch.
        LegacyModeButton.IsEnabled = _unifiedMode;
        UnifiedModeButton.IsEnabled = !_unifiedMode;
    }
}
