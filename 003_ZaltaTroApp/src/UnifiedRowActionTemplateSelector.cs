using ZaltaTro.Core.Discovery;
using System.Windows;
using System.Windows.Controls;

namespace ZaltaTro.App;

/// <summary>
/// ContentControl.ContentTemplateSelector for the Actions column.
/// Selects one of four templates looked up as resources
/// (UnifiedAdoptAndViewLiveActionTemplate, UnifiedAdoptActionTemplate,
/// UnifiedRegisterActionTemplate, or UnifiedNoActionTemplate) keyed
/// off the row's DeviceRowAction and its camera-adopted source flag.
/// </summary>
public class UnifiedRowActionTemplateSelector : DataTemplateSelector
{
    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (item is not UnifiedDeviceDisplayRow row ||
            container is not FrameworkElement element) return null;

        // Any row whose Sources include CameraAdopted counts, whatever other flags are set.
        bool showsCameraAdopt = (row.Row.Sources & UnifiedDeviceSources.CameraAdopted) != 0;

        // The guarded AdoptCamera arm must stay above the plain one, since switch arms match in
        // order. FindResource throws when a key is missing, so all four templates must be in scope
        // of the container.
        return row.Row.Action switch
        {
            DeviceRowAction.AdoptCamera when showsCameraAdopt => (DataTemplate)element.FindResource("UnifiedAdoptAndViewLiveActionTemplate"),
            DeviceRowAction.AdoptCamera => (DataTemplate)element.FindResource("UnifiedAdoptActionTemplate"),
            DeviceRowAction.RegisterDevice => (DataTemplate)element.FindResource("UnifiedRegisterActionTemplate"),
            _ => (DataTemplate)element.FindResource("UnifiedNoActionTemplate"),
        };
    }
}
