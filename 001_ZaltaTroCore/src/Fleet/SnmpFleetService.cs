using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Inputs for an SNMP connectivity test/discover call: target
/// device plus the agent-side credentials.
/// </summary>
public record SnmpConnectivityParams(
    string Ip,
    int Port,
    string Version,
    string CommunityRo,
    string V3Username,
    string V3AuthProtocol,
    string V3AuthPassword,
    string V3PrivProtocol,
    string V3PrivPassword,
    string V3SecurityLevel,
    string V3ContextEngineId);

/// <summary>Result of an SNMP connection test.</summary>
public record SnmpTestConnectionResult(
    bool Success,
    string SysName,
    string ErrorMessage);

/// <summary>Result of probing one IP for the SNMP versions it answers on,
/// with a recommended version.</summary>
public record SnmpDiscoverResult(
    string Ip,
    int Port,
    IReadOnlyList<string> SnmpVersions,
    string? V2cRaw,
    string? V3Raw,
    string? Recommended,
    bool Success = true,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Builds a failed discovery with no target. The address is an empty string, the port is 0, and
    /// the version list is empty rather than null, so callers can enumerate it without checks.
    /// Success is always false.
    /// </summary>
    public static SnmpDiscoverResult Empty(string errorMessage) =>
        new(string.Empty, 0, Array.Empty<string>(), null, null, null, false, errorMessage);
}

/// <summary>Single discovered host on the configured subnet.</summary>
public record SnmpScanDevice(
    string Ip,
    string SysName,
    string Version,
    string EngineId);

/// <summary>Result of a subnet scan: how many hosts were scanned, how many
/// were found, and the found devices.</summary>
public record SnmpScanResult(
    int Scanned,
    int Found,
    IReadOnlyList<SnmpScanDevice> Devices,
    bool Success = true,
    string? ErrorMessage = null)
{
    /// <summary>
    /// Builds a failed scan with zero scanned and zero found. Devices is an empty array rather than
    /// null, so Found and the list's count agree at 0.
    /// </summary>
    public static SnmpScanResult Empty(string errorMessage) =>
        new(0, 0, Array.Empty<SnmpScanDevice>(), false, errorMessage);
}
