/*
 * Declares rule create, read, update, delete and templates; create and edit return the nullable
 * resulting Rule, while TriggerAsync gives back only a string.
 */
namespace ZaltaTro.Core.Automation;

public interface IRulesClient
{
    Task<IReadOnlyList<Rule>> ListAsync();
    Task<Rule?> GetAsync(int ruleId);
    Task<Rule?> CreateAsync(RuleUpsert rule);
    Task<Rule?> EditAsync(int ruleId, RuleUpsert rule);
    Task DeleteAsync(int ruleId);
    Task<string> TriggerAsync(int ruleId);
    Task<IReadOnlyList<RuleTemplate>> GetTemplatesAsync();
}
