using ZaltaTro.Core;
using ZaltaTro.Core.Discovery;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace ZaltaTro.App;

/// <summary>Grid row for a discovered device with its claim status.</summary>
public class DiscoveredDeviceRow
{
    /// <summary>
    /// Every text column is required, so a row is never built with a null cell.
    /// </summary>
    public required string Ip { get; init; }
    public required string Mac { get; init; }
    public required string Model { get; init; }
    public required string ClaimStatusText { get; init; }
}

/// <summary>One item in the conflicts list.</summary>
public class ConflictItemRow
{
    /// <summary>
    /// CreatedAt is already text, so the grid shows it as given.
    /// </summary>
    public required string ItemType { get; init; }
    public required string CreatedAt { get; init; }
    public required string Reason { get; init; }
}
