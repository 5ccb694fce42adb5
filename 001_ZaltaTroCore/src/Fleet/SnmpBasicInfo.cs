namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Cztery podstawowe wartosci SNMP urzadzenia (sysDescr, sysObjectID,
/// sysUpTime, sysName) trzymane jako surowe stringi.
/// </summary>
public record SnmpBasicInfo(
    string SysDescr,
    string SysObjectId,
    string SysUpTime,
    string SysName);
