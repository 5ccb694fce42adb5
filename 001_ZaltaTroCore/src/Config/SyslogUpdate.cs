namespace ZaltaTro.Core.Config;

/// <summary>Per-destination state + minimum severity for saving Syslog config.</summary>
public record SyslogUpdate(
    bool? LogState = null, bool? ConsoleState = null, bool? RamState = null, bool? FileState = null,
    int? ConsoleSev = null, int? RamSev = null, int? FileSev = null);
