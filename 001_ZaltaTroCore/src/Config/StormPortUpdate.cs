namespace ZaltaTro.Core.Config;

/// <summary>
/// A single port's worth of broadcast/multicast/unknown storm-control
/// settings to push.
/// </summary>
public record class StormPortUpdate
{
    /// <summary>
    /// Only Port is required; every other setting defaults to null, so a caller can change one
    /// setting without restating the rest. Null means leave unchanged, while false explicitly
    /// disables.
    /// </summary>
    public StormPortUpdate(
        int Port,
        bool? BcEnable = null,
        int? Broadcast = null,
        bool? UmcEnable = null,
        int? UnknownMC = null,
        bool? UncEnable = null,
        int? UnknownUC = null,
        int? Action = null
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

    // Port number to configure
    public int Port { get; init; }

    // true = enable broadcast storm control, false = disable it
    public bool? BcEnable { get; init; }

    // Broadcast threshold
    public int? Broadcast { get; init; }

    // true = enable unknown-multicast storm control, false = disable it
    public bool? UmcEnable { get; init; }

    // Unknown-multicast threshold
    public int? UnknownMC { get; init; }

    // true = enable unknown-unicast storm control, false = disable it
    public bool? UncEnable { get; init; }

    // Unknown-unicast threshold
    public int? UnknownUC { get; init; }

    /// <summary>
    /// Raw action code to send; null leaves the current action in place.
    /// </summary>
    public int? Action { get; init; }

    /// <summary>
    /// Out order mirrors the constructor so deconstruction and construction stay symmetric.
    /// </summary>
    public void Deconstruct(
        out int Port,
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
