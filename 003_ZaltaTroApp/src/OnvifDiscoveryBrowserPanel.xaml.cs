/*
 * Holds one display row per ONVIF-discovered device, where only Mac may be null.
 */
using System.Windows.Controls;

namespace ZaltaTro.App;

public class OnvifDiscoveredDeviceRow
{
    public required string XAddr { get; init; }
    public required string DisplayName { get; init; }
    public string? Mac { get; init; }
}
