/*
 * Holds one labelled set of read-only SNMP credentials and turns it, with a target address and
 * port, into connectivity parameters for a poll.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// The v3 fields default to null, so a community-only profile needs just a label, a version and a
/// community string.
/// </summary>
public sealed record AutoSnmpMonitorCredentialProfile(
    string Label,
    string Version,
    string CommunityRo,
    string? V3Username = null,
    string? V3AuthProtocol = null,
    string? V3AuthPassword = null,
    string? V3PrivProtocol = null,
    string? V3PrivPassword = null,
    string? V3SecurityLevel = null,
    string? V3ContextEngineId = null,
    bool IsDefaultCommunityFallback = false)
{
    /// <summary>
    /// Copies every credential field unchanged, so the caller supplies only the address and port.
    /// </summary>
    public SnmpConnectivityParams ToConnectivity(string ip, int port) => new(
        Ip: ip,
        Port: port,
        Version: Version,
        CommunityRo: CommunityRo,
        V3Username: V3Username,
        V3AuthProtocol: V3AuthProtocol,
        V3AuthPassword: V3AuthPassword,
        V3PrivProtocol: V3PrivProtocol,
        V3PrivPassword: V3PrivPassword,
        V3SecurityLevel: V3SecurityLevel,
        V3ContextEngineId: V3ContextEngineId);
}
