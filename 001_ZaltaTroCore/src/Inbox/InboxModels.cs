namespace ZaltaTro.Core.Inbox;

/// <summary>
/// One message in the user's inbox. Ids are strings; the recipient is a user id.
/// </summary>
public record InboxMessage(
    string Id,
    int? SenderId,
    string? SenderEmail,
    int RecipientId,
    string Title,
    string Body,
    string MessageType,
    bool IsRead,
    string? CreatedAt,
    string? ReadAt);

/// <summary>
/// One page of the inbox: the messages, the total across all pages and the unread total.
/// </summary>
public record InboxListResult(
    IReadOnlyList<InboxMessage> Messages,
    int Total,
    int Page,
    int PerPage,
    int UnreadCount);

/// <summary>
/// Raised when an inbox endpoint replies with a non-2xx status; StatusCode keeps the HTTP code
/// apart from the readable message.
/// </summary>
public class InboxException : Exception
{
    public InboxException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
