/*
 * Declares reads and removals for events and predictions; GetEventsAsync may return null, while
 * GetPredictionsAsync's list type is non-nullable.
 */
namespace ZaltaTro.Core.Automation;

public interface IAiEventsClient
{
    Task<IReadOnlyList<AiEvent>?> GetEventsAsync(int limit = 50, int? deviceId = null, double hours = 24);
    Task DeleteEventAsync(int eventId);
    Task<IReadOnlyList<AiPrediction>> GetPredictionsAsync();
    Task DismissPredictionAsync(int predictionId);
}
