/*
 * Declares WiFi template create, read, update and delete by int id; ApplyTemplateAsync sends a
 * template to device MACs under one acSn, and GetTemplateDevicesAsync reads its devices back.
 */
namespace ZaltaTro.Core.Config;

public interface IWifiTemplateClient
{
    Task<IReadOnlyList<WifiTemplateInfo>> ListTemplatesAsync();
    Task<WifiTemplateInfo?> GetTemplateAsync(int templateId);
    Task<WifiTemplateInfo?> CreateTemplateAsync(WifiTemplateCreateRequest request);
    Task<WifiTemplateInfo?> UpdateTemplateAsync(int templateId, WifiTemplateUpdateRequest request);
    Task DeleteTemplateAsync(int templateId);
    Task<TemplateApplyResponse?> ApplyTemplateAsync(int templateId, string acSn, IReadOnlyList<string> deviceMacs);
    Task<TemplateDevicesResult?> GetTemplateDevicesAsync(int templateId);
}
