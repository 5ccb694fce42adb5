namespace ZaltaTro.Core.Config;

/// <summary>One LLDP neighbor as seen from the switch.</summary>
public record class LldpNeighbor
{
    /// <summary>
    /// Strings are stored without null or empty checks; callers must tolerate missing fields.
    /// </summary>
    public LldpNeighbor(
        string LocalPort,
        string ChassisId,
        string PortId,
        string SysName,
        int? Ttl
    )
    {
        this.LocalPort = LocalPort;
        this.ChassisId = ChassisId;
        this.PortId = PortId;
        this.SysName = SysName;
        this.Ttl = Ttl;
    }

    // Switch port the neighbor was seen on
    public string LocalPort { get; init; }

    /// <summary>
    /// Chassis identifier as reported by the neighbor.
    /// </summary>
    public string ChassisId { get; init; }

    // Port identifier as reported by the neighbor
    public string PortId { get; init; }

    public string SysName { get; init; }

    /// <summary>
    /// Null when the switch reported no time-to-live; zero is kept distinct from missing.
    /// </summary>
    public int? Ttl { get; init; }

    /// <summary>
    /// Out order mirrors the constructor, so positional deconstruction matches construction.
    /// </summary>
    public void Deconstruct(
        out string LocalPort,
        out string ChassisId,
        out string PortId,
        out string SysName,
        out int? Ttl
    )
    {
        LocalPort = this.LocalPort;
        ChassisId = this.ChassisId;
        PortId = this.PortId;
        SysName = this.SysName;
        Ttl = this.Ttl;
    }
}
