/*
 * Immutable row holding a link's two endpoints, its type and ports.
 */
namespace ZaltaTro.App.Tabs;

/// <summary>
/// As a record, rows with identical fields compare equal.
/// </summary>
internal sealed record TopologyEdgeRow(
    string FromLabel,
    string FromId,
    string ToLabel,
    string ToId,
    string EdgeType,
    string SrcPort,
    string DstPort);
