/*
 * Defines grid rows: a name plus source text for generic discoveries, and a wrapper that adds
 * SourceText to a unified device row.
 */
using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Fleet;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace ZaltaTro.App;

public class GenericDiscoveredDeviceRow
{
    public required string Name { get; init; }
    public required string SourceAndTypeText { get; init; }
}

public class UnifiedDeviceDisplayRow
{
    /// <summary>
    /// The pass-through properties below read from Row on every access.
    /// </summary>
    public required UnifiedDeviceRow Row { get; init; }
    public string Ip => Row.Ip;
    public string Mac => Row.Mac;
    public string Name => Row.Name;
    public string Vendor => Row.Vendor;
    public string Status => Row.Status;
    public required string SourceText { get; init; }
}
