/*
 * Lists portal templates and creates, updates or deletes custom ones; create and update share one
 * PortalTemplateCreate payload.
 */
namespace ZaltaTro.Core.Portal;

public interface IPortalTemplateClient
{
    Task<IReadOnlyList<PortalTemplate>> GetTemplatesAsync();
    Task<int> CreateCustomTemplateAsync(PortalTemplateCreate template);
    Task UpdateCustomTemplateAsync(int id, PortalTemplateCreate template);
    Task DeleteCustomTemplateAsync(int id);
}
