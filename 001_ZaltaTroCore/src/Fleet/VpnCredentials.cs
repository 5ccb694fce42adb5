namespace ZaltaTro.Core.Fleet;

using System.Text.Json;
// ══════════════════════════════════════════════════
// VPN credentials record
// ══════════════════════════════════════════════════

public record VpnCredentials(
    string Protocol,
    string ServerLan,
    string ServerWan,
    string Username,
    string Password);
