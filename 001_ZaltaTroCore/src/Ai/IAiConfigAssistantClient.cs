/*
 * Parses free text into a configuration command, which is then confirmed or rejected by its id;
 * history and suggestions are read separately.
 */
namespace ZaltaTro.Core.Ai;

public interface IAiConfigAssistantClient
{
    Task<AiConfigCommand> ParseAsync(string text);
    Task<AiConfigConfirmResult> ConfirmAsync(int commandId);
    Task<AiConfigRejectResult> RejectAsync(int commandId);
    Task<IReadOnlyList<AiConfigCommand>> GetHistoryAsync();
    Task<IReadOnlyList<string>> GetSuggestionsAsync();
}
