using ZaltaTro.Core.Discovery;

namespace ZaltaTro.Core.Adoption;

/// <summary>
/// Tells a router or an access point from its model name, for an adoption intent whose
/// discovery sources do not give the device type: the router probe's generic model or a model
/// naming a router or gateway is a "router", one naming an access point or Wi-Fi is a "wifi_ap".
/// Null for any other model.
/// </summary>
public static class RouterOrApDeviceType
{
    public static string? Resolve(string? model)
    {
        if (string.IsNullOrWhiteSpace(model))
            return null;
        if (string.Equals(model, RouterDiscoveryProbe.GenericModel, StringComparison.OrdinalIgnoreCase))
            return "router";

        // Whole words only, so "ap" inside another word does not count.
        var words = model.ToLowerInvariant()
            .Split(new[] { ' ', '-', '_', '/', '(', ')', '.' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Any(w => w is "router" or "gateway"))
            return "router";
        if (words.Any(w => w is "ap" or "wifi" or "wireless") || model.Contains("access point", StringComparison.OrdinalIgnoreCase))
            return "wifi_ap";
        return null;
    }
}
