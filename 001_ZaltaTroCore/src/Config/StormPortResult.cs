namespace ZaltaTro.Core.Config;

/// <summary>
/// Current broadcast/multicast/unknown storm-control config for a single
/// port.
/// </summary>
public record class StormPortResult
{
    /// <summary>
    /// Every field is nullable so a port whose storm settings were only partly read can still be
    /// represented; null means not reported, not disabled or zero.
    /// </summary>
    public StormPortResult(
        int? Port,
        bool? BcEnable,
        int? Broadcast,
        bool? UmcEnable,
        int? UnknownMC,
        bool? UncEnable,
        int? UnknownUC,
        int? Action
    )
    {
        this.Port = Port;
        this.BcEnable = BcEnable;
        this.Broadcast = Broadcast;
        this.UmcEnable = UmcEnable;
        this.UnknownMC = UnknownMC;
        this.UncEnable = UncEnable;
        this.UnknownUC = UnknownUC;
        this.Action = Action;
    }

    /// <summary>
    /// Port number as read; may be null if the switch omitted it.
    /// </summary>
    public int? Port { get; init; }

    // Whether broadcast storm control is enabled on this port
    public bool? BcEnable { get; init; }

    // Configured broadcast threshold
    public int? Broadcast { get; init; }

    // Whether unknown-multicast storm control is enabled
    public bool? UmcEnable { get; init; }

    // Configured unknown-multicast threshold
    public int? UnknownMC { get; init; }

    // Whether unknown-unicast storm control is enabled
    public bool? UncEnable { get; init; }

    // Configured unknown-unicast threshold
    public int? UnknownUC { get; init; }

    /// <summary>
    /// Action code as reported by the switch, kept as a raw number without interpretation.
    /// </summary>
    public int? Action { get; init; }

    /// <summary>
    /// Out order matches the constructor; changing either breaks positional patterns.
    /// </summary>
    public void Deconstruct(
        out int? Port,
        out bool? BcEnable,
        out int? Broadcast,
        out bool? UmcEnable,
        out int? UnknownMC,
        out bool? UncEnable,
        out int? UnknownUC,
        out int? Action
    )
    {
        Port = this.Port;
        BcEnable = this.BcEnable;
        Broadcast = this.Broadcast;
        UmcEnable = this.UmcEnable;
        UnknownMC = this.UnknownMC;
        UncEnable = this.UncEnable;
        UnknownUC = this.UnknownUC;
        Action = this.Action;
    }
}
