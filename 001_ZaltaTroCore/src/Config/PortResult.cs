/*
 * Holds one port's admin and oper settings; every field is nullable, so absent values stay null.
 */
namespace ZaltaTro.Core.Config;

public record PortResult(int? Port, string? Descp, bool? AdminStatus, bool? OperStatus,
    string? AdminSpeed, string? AdminDuplex, string? AdminFlowCtrl,
    string? OperSpeed, string? OperDuplex, string? Media);
