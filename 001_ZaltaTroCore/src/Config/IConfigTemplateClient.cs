/*
 * Declares config templates keyed by a model string, with ApplyAsync sending one to a list of
 * device ids and an optional list of section names, null by default.
 */
namespace ZaltaTro.Core.Config;

public interface IConfigTemplateClient
{
    Task<IReadOnlyList<ConfigTemplate>> ListAsync();
    Task<ConfigTemplate?> GetAsync(string model);
    Task<ConfigTemplate?> CreateOrUpdateAsync(ConfigTemplateCreate request);
    Task DeleteAsync(string model);
    Task<ConfigTemplateApplyResponse?> ApplyAsync(string model, IReadOnlyList<int> deviceIds, IReadOnlyList<string>? sections = null);
}
