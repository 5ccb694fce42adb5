namespace ZaltaTro.Core.Config;

// ---------------------------------------------------------------
//  Common section payload types
// ---------------------------------------------------------------

/// <summary>
/// Result payload of a Syslog typed command.
/// </summary>
public record SyslogResult(
    bool? LogState,
    bool? AggState, int? AggAgingTime,
    bool? ConsoleState, bool? RamState, bool? FileState,
    int?  ConsoleSev,   int?  RamSev,    int?  FileSev,
    string? Status,
    string? MsgType,
    string? Msg);

// ---------------------------------------------------------------
//  Account management payloads
// ---------------------------------------------------------------

/// <summary>Payload for adding an account.</summary>
/// <param name="User">Username.</param>
/// <param name="Password">Password.</param>
/// <param name="Priv">Privilege level (default 15).</param>
public record AccountAdd(string User, string Password, int Priv = 15);

/// <summary>Payload for editing an account.</summary>
/// <param name="Password">New password, or null.</param>
/// <param name="Priv">New privilege level, or null.</param>
public record AccountEdit(string User, string? Password = null, int? Priv = null);

/// <summary>One account row.</summary>
public record AccountResult(
    string User,
    int?   Priv
);

/// <summary>
/// Result payload of an account-mutating command.
/// </summary>
public record AccountUpdateResult(
    string? Status,
    string? MsgType,
    string? Msg);

/// <summary>Payload for VLAN port update commands.</summary>
public record VlanPortUpdate(
    int  Port,
    int? Pvid = null,
    int? Mode = null);
