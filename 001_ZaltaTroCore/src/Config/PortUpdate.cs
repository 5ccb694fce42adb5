/*
 * Only Port is required; every other setting defaults to null when not given.
 */
namespace ZaltaTro.Core.Config;

public record PortUpdate(int Port, string? Descp = null, bool? AdminStatus = null,
    string? AdminSpeed = null, string? AdminDuplex = null, string? AdminFlowCtrl = null);
