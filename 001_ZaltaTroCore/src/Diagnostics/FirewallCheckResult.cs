/*
 * Firewall check result; nullable Allowed adds a third state beside true and false.
 */
namespace ZaltaTro.Core.Diagnostics;

public record FirewallCheckResult(
    bool? Allowed,
    string Detail);
