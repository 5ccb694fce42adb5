/*
 * Declares two firmware check enums whose zero values, None and Unverified, are what unset fields
 * hold.
 */
namespace ZaltaTro.Core.Config;

public enum FirmwareImplausibility { None, NonFirmwareExtension, ImplausiblySmall, NoBytes }

public enum FirmwareIntegrity { Unverified, BytesMatchDeclared, BytesMatchButArtifactImplausible }
