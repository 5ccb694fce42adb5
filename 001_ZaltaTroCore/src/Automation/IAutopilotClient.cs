/*
 * Declares autopilot settings, status and site reads, all nullable, plus an undo by int entry id
 * that returns a string rather than a typed result.
 */
namespace ZaltaTro.Core.Automation;

public interface IAutopilotClient
{
    Task<AutopilotSettings?> GetSettingsAsync();

    Task<AutopilotSettings?> UpdateSettingsAsync(AutopilotSettingsUpdate update);

    Task<IReadOnlyList<AutopilotStatusEntry>?> GetStatusAsync(int limit = 50);

    Task<IReadOnlyList<AutopilotSite>?> GetSitesAsync();

    Task<string> UndoAsync(int entryId);
}
