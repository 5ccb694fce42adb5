namespace ZaltaTro.Core.Fleet;

/// <summary>
/// One SNMP trap received by the fleet's vendor server, from
/// GET /api/v1/snmp-traps — same source as the web Alarms page's
/// "SNMP Traps" tab. `Varbinds` is a JSON-as-text blob (mirrors the
/// server's own schema.sql comment — kept as a raw string rather than
/// parsed, since FleetTrapsView re-parses it lazily on expand, not at
/// list-load time).
/// </summary>
public record TrapEntry(
    int Id,
    int DeviceId,
    string SourceIp,
    string TrapOid,
    string Varbinds,
    string Severity,
    bool Acknowledged,
    string CreatedAt);
