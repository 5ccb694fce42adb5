using System.Collections.Generic;

namespace ZaltaTro.Core.Config;

/// <summary>
/// Parsed result of the <c>ip dhcp snooping</c> configuration read from the switch.
/// </summary>
/// <param name="Enabled">
/// Whether DHCP Snooping is currently running on the switch. <c>null</c> means the switch did not surface
/// the statement.
/// </param>
/// <param name="Vlans">VLANs DHCP Snooping has been enabled on. Empty when none are reported.</param>
public record DhcpSnoopingResult(
    bool? Enabled,
    IReadOnlyList<int> Vlans);

/// <summary>
/// Payload for a global DHCP Snooping write.
/// </summary>
/// <param name="Enabled">Desired enabled state; <c>null</c> leaves it untouched.</param>
/// <param name="Vlans">Desired list of VLANs DHCP Snooping should be enabled on.</param>
public record DhcpSnoopingUpdate(
    bool? Enabled,
    IReadOnlyList<int> Vlans);

/// <summary>
/// Outcome of a DHCP Snooping write.
/// </summary>
/// <param name="Code">Status code for the terminal failure. <c>null</c> on success.</param>
/// <param name="SavedToFlash">
/// <c>true</c> when the trailing <c>save</c> command ran. <c>null</c> when the write itself failed and the
/// save step was never reached.
/// </param>
/// <param name="SaveWarning">
/// Optional non-fatal warning, e.g. when the config apply succeeded but <c>save</c> failed.
/// </param>
public record DhcpSnoopingUpdateResult(
    int? Code,
    bool? SavedToFlash,
    string? SaveWarning);

/// <summary>
/// A single per-port effective value as observed on the switch. A port can carry a trust setting, a
/// rate limit, or both; missing halves stay null.
/// </summary>
/// <param name="Port">Parsed port number.</param>
/// <param name="Trust">Trust flag.</param>
/// <param name="RateLimit">Rate limit in packets/sec, or <c>null</c> when none is configured.</param>
public record DhcpSnoopingPortEntry(
    int? Port,
    bool? Trust,
    int? RateLimit);

/// <summary>
/// Payload for a single-port DHCP Snooping write. Both knobs are nullable so a caller can change just
/// the trust state, just the rate limit, or both.
/// </summary>
/// <param name="Port">Physical port number the write targets.</param>
/// <param name="Trust">Desired trust state. <c>null</c> leaves the existing trust setting untouched.</param>
/// <param name="RateLimit">Desired rate limit value.</param>
public record DhcpSnoopingPortUpdate(
    int Port,
    bool? Trust,
    int? RateLimit);
