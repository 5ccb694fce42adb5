/*
 * Manages notification subscriptions: statistics, listing, creating, enabling or disabling by id,
 * test sends to a channel and target, and a history with an optional limit.
 */
namespace ZaltaTro.Core.Admin;

public interface INotificationsClient
{
    Task<NotificationStats> GetStatsAsync();
    Task<IReadOnlyList<NotificationSubscription>> GetSubscriptionsAsync();
    Task<int> CreateSubscriptionAsync(NotificationSubscriptionRequest request);
    Task ToggleSubscriptionAsync(int subscriptionId, bool enabled);
    /// <summary>
    /// The test send reports its outcome only as a bool.
    /// </summary>
    Task<bool> TestSubscriptionAsync(string channel, string target);
    Task<IReadOnlyList<NotificationHistoryEntry>> GetHistoryAsync(int? limit = null);
}
