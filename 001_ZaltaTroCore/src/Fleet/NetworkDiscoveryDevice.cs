namespace ZaltaTro.Core.Fleet;

/// <summary>
/// One device found on the network, combined with cloud details when it is claimed.
/// </summary>
public record NetworkDiscoveryDevice(
    string Mac, string Ip, string Brand, string ModelHint, bool Claimed,
    int? DeviceId, string? Name, string? DeviceType, string? Model,
    string? Sn, string? Status, string? Version, string Source,
    bool OwnedByYou = true)
{
    /// <summary>Human-readable device type.</summary>
    public string FriendlyType => DeviceTypeLabel.Friendly(DeviceType);
}
