/*
 * Declares per-device AP config calls carrying raw JsonElement payloads keyed by a tab string;
 * PushConfigAsync discards any response, while PushConfigAndGetResponseAsync returns it.
 */
using System.Text.Json;

namespace ZaltaTro.Core.Config;

public interface IApConfigClient
{
    Task PushConfigAsync(int deviceId, string tab, JsonElement config);
    Task<JsonElement> GetConfigAsync(int deviceId, string tab);
    Task ChangeDevicePasswordAsync(int deviceId, string newPassword);
    Task<JsonElement> PushConfigAndGetResponseAsync(int deviceId, string tab, JsonElement config);
    Task CreateNatRuleAsync(int deviceId, JsonElement rule);
    /// <summary>
    /// Removal is by rule name string, not by the JSON used to create the rule.
    /// </summary>
    Task DeleteNatRuleAsync(int deviceId, string ruleName);
    Task CreateVpnEntryAsync(int deviceId, JsonElement entry);
}
