// Replacement for part of Lextm.SharpSnmpLib, written here because no registry here serves that
// library: the SNMP version numbers as they go on the wire (V2 is v2c).
namespace Lextm.SharpSnmpLib;

public enum VersionCode
{
    V1 = 0,
    V2 = 1,
    V3 = 3,
}
