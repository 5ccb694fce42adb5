/*
 * Pairs an mDNS service type with the instance name found for it.
 */
namespace ZaltaTro.Core.Discovery;

public record MdnsDiscoveredDevice(string ServiceType, string ServiceInstance);
