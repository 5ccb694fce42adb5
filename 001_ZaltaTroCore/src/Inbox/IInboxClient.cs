/*
 * Inbox messages: paged reads (20 per page, optionally unread only), sending, marking read, and
 * unread counts.
 */
namespace ZaltaTro.Core.Inbox;

public interface IInboxClient
{
    Task<InboxListResult> GetMessagesAsync(int page = 1, int perPage = 20, bool unreadOnly = false);
    Task<InboxMessage> SendMessageAsync(int recipientId, string title, string body, string messageType = "user");
    Task<InboxMessage> MarkReadAsync(string messageId);
    Task<int> MarkAllReadAsync();
    Task<int> GetUnreadCountAsync();
}
