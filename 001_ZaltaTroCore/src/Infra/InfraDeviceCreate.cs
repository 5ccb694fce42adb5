/*
 * Input record for a new device: name and IP are required, while credentials, vendor and model are
 * optional.
 */
namespace ZaltaTro.Core.Infra;

public record InfraDeviceCreate(
    string Name, string Ip, string? Username = null, string? Password = null,
    string? Vendor = null, string? Model = null);
