/*
 * Lists AI suggestions and dismisses one of them by its id.
 */
namespace ZaltaTro.Core.Ai;

public interface IAiSuggestionsClient
{
    Task<IReadOnlyList<AiSuggestion>> GetSuggestionsAsync();
    Task DismissSuggestionAsync(int suggestionId);
}
