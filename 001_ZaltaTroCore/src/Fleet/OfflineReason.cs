namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Chooses the reason a device is offline from facts this main already holds:
/// its status, its address, whether it is a cloud device, whether it sits on a
/// subnet this server cannot reach, whether it is bound to a site, and whether it
/// carries a driver and a stored credential. Rules in order:
/// <list type="number">
/// <item>No reason -- the status is empty or online.</item>
/// <item><see cref="NoRoute"/> -- it has no address and is not a cloud device, so
/// nothing can reach it.</item>
/// <item><see cref="NoRoute"/> -- it sits on another subnet and is neither a cloud
/// device nor bound to a site.</item>
/// <item>No reason -- it has no driver.</item>
/// <item><see cref="NoCredential"/> -- no username or password is stored, so the
/// device refused before it could answer.</item>
/// <item><see cref="NotResponding"/> -- address, driver and password are all
/// present, so the fault is the device itself being off, unplugged, or
/// firewalled off from this server.</item>
/// </list>
/// </summary>
public static class OfflineReason
{
    public const string NoRoute = "NO_ROUTE";
    public const string NoDriver = "NO_DRIVER";
    public const string NoCredential = "NO_CREDENTIAL";
    public const string NotResponding = "NOT_RESPONDING";

    /// <summary>The reasons, in a stable order for assertions and localisation.</summary>
    public static readonly IReadOnlyList<string> All = [NoRoute, NoDriver, NoCredential, NotResponding];

    /// <summary>Facts about one device that decide its offline reason.</summary>
    public readonly record struct Inputs(
        string? Status,
        string? Ip,
        bool HasCloudIdentity,
        bool IsCrossSubnet,
        bool HasSiteBinding,
        string? DriverType,
        bool HasStoredCredential);

    /// <summary>
    /// Resolves a reason, or returns <c>null</c> when the device is online, has no
    /// status, or has no driver.
    /// </summary>
    public static string? Resolve(Inputs d)
    {
        // Status is trimmed and compared case-insensitively, so " Online " counts as online.
        var status = (d.Status ?? string.Empty).Trim().ToLowerInvariant();
        if (status.Length == 0 || status == "online")
        {
            return null;
        }

        // An IP made only of whitespace counts as no address.
        var hasAddress = (d.Ip ?? string.Empty).Trim().Length > 0;
        // A cloud identity lets a device with no address skip the NoRoute check and go on to the
        // driver checks.
        if (!hasAddress && !d.HasCloudIdentity)
        {
            return NoRoute;
        }

        // Either a cloud identity or a site binding is enough to reach a device on another subnet.
        if (d.IsCrossSubnet && !d.HasCloudIdentity && !d.HasSiteBinding)
        {
            return NoRoute;
        }

        var hasDriver = (d.DriverType ?? string.Empty).Trim().Length > 0;
        // This returns null rather than NoDriver. Resolve never yields NoDriver; that value can
        // only arrive through a server-reported reason.
        if (!hasDriver)
        {
            return null;
        }

        // This check only runs once an address or route and a driver are both established, so
        // NoCredential never hides a routing problem.
        if (!d.HasStoredCredential)
        {
            return NoCredential;
        }

        return NotResponding;
    }

    /// <summary>Prefers the reason the server reported; falls back to <see cref="Resolve"/>.</summary>
    public static string? ResolveWithServerAnswer(string? serverReason, Inputs d)
    {
        // A server reason is passed through trimmed but with its case unchanged, so it may not
        // match the constants. The NextStep and Label lookups normalise it before comparing.
        var server = (serverReason ?? string.Empty).Trim();
        return server.Length > 0 ? server : Resolve(d);
    }

    /// <summary>
    /// The reason is trimmed and upper-cased before matching, so "no_route" maps the same as
    /// NO_ROUTE. Unknown or null reasons give null.
    /// </summary>
    public static string? NextStepKey(string? reason) => Normalize(reason) switch
    {
        NoRoute => "deviceList.offlineNextStepNoRoute",
        NoDriver => "deviceList.offlineNextStepNoDriver",
        NoCredential => "deviceList.offlineNextStepNoCredential",
        NotResponding => "deviceList.offlineNextStepNotResponding",
        _ => null,
    };

    /// <summary>
    /// Only NoRoute has a cross-subnet variant. Every other reason falls back to the
    /// single-argument overload.
    /// </summary>
    public static string? NextStepKey(string? reason, Inputs d) =>
        Normalize(reason) == NoRoute && d.IsCrossSubnet
            ? "deviceList.offlineNextStepNoRouteCrossSubnet"
            : NextStepKey(reason);

    public static string? NextStepFallback(string? reason) => Normalize(reason) switch
    {
        NoRoute => "Give this device an IP address on a network this server can reach, or link it to a site / cloud account so it can be reached indirectly.",
        NoDriver => "Set this device's model correctly so FenvoRix can pick a driver. If the model is already right, this device family is not supported by this build yet.",
        NoCredential => "Enter this device's username and password in its settings -- FenvoRix has none stored.",
        NotResponding => "Address, driver and password are all present, so check the device itself: power, cabling, and any firewall between it and this server.",
        _ => null,
    };

    /// <summary>
    /// This mirrors the cross-subnet branch of NextStepKey, so the key and its fallback text stay
    /// paired.
    /// </summary>
    public static string? NextStepFallback(string? reason, Inputs d) =>
        Normalize(reason) == NoRoute && d.IsCrossSubnet
            ? "This device sits on a subnet this server cannot reach directly, so no address you set here will make polling work. Provision it over MQTT -- the device dials out to FenvoRix, so nothing has to reach in -- or put it behind a site VPN and bind it to that site."
            : NextStepFallback(reason);

    /// <summary>Localisation key for the reason's display name.</summary>
    public static string? LabelKey(string? reason) => Normalize(reason) switch
    {
        NoRoute => "deviceList.offlineReasonNoRoute",
        NoDriver => "deviceList.offlineReasonNoDriver",
        NoCredential => "deviceList.offlineReasonNoCredential",
        NotResponding => "deviceList.offlineReasonNotResponding",
        _ => null,
    };

    /// <summary>
    /// Null normalises to the empty string, which matches no case.
    /// </summary>
    private static string Normalize(string? reason) =>
        (reason ?? string.Empty).Trim().ToUpperInvariant();
}
