namespace ZaltaTro.Core.Fiber;

/// <summary>
/// One row of the OLT switch MAC table: VLAN, hardware address, type, the
/// port the device is seen on, and its aging value.
/// </summary>
public record OltMacTableEntry(int Vlan, string Mac, string Type, string Port, string Aging);

/// <summary>
/// One client seen in a router's ARP table: IPv4 address, MAC address and the
/// interface it was learned on.
/// </summary>
public record ArpTableEntry(string Ip, string Mac, string Interface);
