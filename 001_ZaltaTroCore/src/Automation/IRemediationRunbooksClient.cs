/*
 * Declares runbook create, read, update and delete, plus TestAsync yielding a DryRunResult, an
 * ExecuteAsync that returns nothing, and execution listing capped at 100 by default.
 */
namespace ZaltaTro.Core.Automation;

public interface IRemediationRunbooksClient
{
    Task<IReadOnlyList<Runbook>> GetAllAsync();
    Task<int> CreateAsync(RunbookUpsert runbook);
    Task UpdateAsync(int runbookId, RunbookUpsert runbook);
    Task DeleteAsync(int runbookId);
    Task<DryRunResult> TestAsync(int runbookId);
    Task ExecuteAsync(int runbookId);
    Task<IReadOnlyList<RemediationExecution>> GetExecutionsAsync(int limit = 100);
}
