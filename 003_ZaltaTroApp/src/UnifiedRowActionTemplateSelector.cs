using ZaltaTro.Core.Discovery;
using System.Windows;
using System.Windows.Controls;

namespace ZaltaTro.App;

/// <summary>
/// ContentControl.ContentTemplateSelector for the Actions column.
/// Selects one of four templates looked up as resources
/// (UnifiedAdoptAndViewLiveActionTemplate, UnifiedAdoptActionTemplate,
/// UnifiedRegisterActionTemplate, or UnifiedNoActionTemplate) keyed
/// off the row's DeviceRowAction and whether ONVIF (a camera) found it.
/// </summary>
public class UnifiedRowActionTemplateSelector : DataTemplateSelector
{
    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (item is not UnifiedDeviceDisplayRow row ||
            container is not FrameworkElement element) return null;

        // Any row whose Sources include Onvif counts, whatever other flags are set.
        bool showsCameraAdopt = (row.Row.Sources & DiscoverySourceProtocol.Onvif) != 0;

        // The guarded Adopt arm must stay above the plain one, since switch arms match in
        // order. FindResource throws when a key is missing, so all four templates must be in scope
        // of the container.
        return row.Row.Action switch
        {
            DeviceRowAction.Adopt when showsCameraAdopt => (DataTemplate)element.FindResource("UnifiedAdoptAndViewLiveActionTemplate"),
            DeviceRowAction.Adopt => (DataTemplate)element.FindResource("UnifiedAdoptActionTemplate"),
            DeviceRowAction.Register => (DataTemplate)element.FindResource("UnifiedRegisterActionTemplate"),
            _ => (DataTemplate)element.FindResource("UnifiedNoActionTemplate"),
        };
    }
}
