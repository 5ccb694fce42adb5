namespace ZaltaTro.Core.Fiber;

/// <summary>SNMP-Paketzähler einer Netzwerkschnittstelle.</summary>
public record SnmpInfoResult(int? PacketsInput, int? PacketsOutput, bool? AgentEnabled);

/// <summary>Anlegen eines statischen VLANs (ANMSIKompakt: vlan_ID dec).</summary>
public record VlanCreate(int VlanId, string? Name = null);

/// <summary>Port-Zuordnung eines statischen VLANs (ANMSIKompakt: vlan_ID dec + vlan_members hex).</summary>
public record VlanPortsUpdate(IReadOnlyList<int> TaggedPorts, IReadOnlyList<int> UntaggedPorts);

/// <summary>Port aktivieren/deaktivieren (ANMSIKompakt: ports_configuredPort, ports_maxIngressFrameSize).</summary>
public record PortAdminUpdate(string PortName, string PortType, bool Enable);

/// <summary>ONU-Profil zuweisen (ANMSIKompakt: onus_profileName + onus_vlan_ownerVlanId via onus_ID).</summary>
public record OnuProfileSet(string PonPort, int OnuId, string ProfileName,
    int VlanId, int TcontId = 1, int EthPort = 1, string VlanMode = "tag");

/// <summary>ONU-Neustart (ANMSIKompakt: set_onu_reset onuPortIndex + onu_ID).</summary>
public record OnuReboot(string PonPort, int OnuId);

/// <summary>Ergebnis eines schreibenden PON-(eltex-olt)-Befehls.</summary>
public record PonWriteResult(bool Success, string Message);
