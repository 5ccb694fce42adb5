namespace ZaltaTro.App.Vpn;

/// <summary>
/// WireGuard for Windows is not installed on this machine, so no tunnel can be registered; the
/// message tells the user to install it.
/// </summary>
public sealed class WireGuardNotFoundException : Exception
{
    public WireGuardNotFoundException(string message)
        : base(message)
    {
    }
}
