using System;
using System.Text.Json;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// One read-only SNMP target retained between Router Fleet Auto collection passes.
/// </summary>
public sealed record AutoMonitoredSnmpDevice(
    string DedupeKey,
    string LanScopeKey,
    string Ip,
    string Mac,
    SnmpMonitoringStatus Status,
    string StatusDetail,
    string SysDescr,
    string SysObjectId,
    string SysUpTime,
    string SysName,
    int ConsecutiveSuccessfulPolls,
    DateTimeOffset FirstSeenAtUtc,
    DateTimeOffset LastAttemptAtUtc,
    DateTimeOffset? LastSuccessfulSampleAtUtc,
    string CredentialProfileLabel,
    bool Excluded);
