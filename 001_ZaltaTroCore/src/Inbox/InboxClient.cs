/*
 * Wraps the inbox endpoints of the shared FenvoRixApiClient. Each public method builds a path and
 * an optional JSON payload and hands them to the private SendAsync. It then reads the returned
 * JSON root with the lenient TryGetInt and TryGetString helpers. SendAsync is the one place where
 * a non-success status becomes an InboxException, with a message from ExtractDetailMessage, and
 * where a 2xx body is parsed and cloned. Single-message replies pass through MessageOf before
 * ParseMessage, so both bare and wrapped shapes are read. The class holds no state beyond the API
 * client, so its calls need no particular order.
 */
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Inbox;

/// <summary>
/// Client for the user inbox under <c>/api/inbox</c>: a page of messages, sending one, marking
/// one or all read, and the unread count. A non-2xx reply throws <see cref="InboxException"/> with
/// the server's detail.
/// </summary>
public class InboxClient : IInboxClient
{
    /// <summary>
    /// All requests go through this client with relative paths only; nothing else is stored per
    /// instance.
    /// </summary>
    private readonly FenvoRixApiClient _api;

    public InboxClient(FenvoRixApiClient api)
    {
        _api = api;
    }

    public async Task<InboxListResult> GetMessagesAsync(int page = 1, int perPage = 20, bool unreadOnly = false)
    {
        // The flag is written as lowercase true/false text, since interpolating the bool directly
        // would give True/False. Page and perPage are sent as given, with no range check.
        var root = await SendAsync(HttpMethod.Get,
            $"/api/inbox?page={page}&per_page={perPage}&unread_only={(unreadOnly ? "true" : "false")}", null,
            "Failed to fetch inbox messages");
        var messages = new List<InboxMessage>();
        // The reply may be a bare array of messages or an object with a messages array. Any other
        // shape leaves items as default (Undefined), which the check below treats as an empty
        // page.
        var items = root.ValueKind == JsonValueKind.Array
            ? root
            : root.ValueKind == JsonValueKind.Object && root.TryGetProperty("messages", out var list) ? list : default;
        if (items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                // Non-object entries are skipped instead of failing the whole page, because
                // ParseMessage throws on them.
                if (item.ValueKind == JsonValueKind.Object)
                {
                    messages.Add(ParseMessage(item));
                }
            }
        }

        // Page metadata is read only from an object reply, and each missing or unreadable field
        // falls back locally. Example: a bare array of 3 messages, one of them read, requested
        // with page 2 and perPage 20, gives Total 3, Page 2, PerPage 20 and UnreadCount 2.
        var isObject = root.ValueKind == JsonValueKind.Object;
        return new InboxListResult(
            messages,
            Total: (isObject ? TryGetInt(root, "total") : null) ?? messages.Count,
            Page: (isObject ? TryGetInt(root, "page") : null) ?? page,
            PerPage: (isObject ? TryGetInt(root, "per_page") : null) ?? perPage,
            UnreadCount: (isObject ? TryGetInt(root, "unread_count") : null) ?? messages.Count(m => !m.IsRead));
    }

    public async Task<InboxMessage> SendMessageAsync(int recipientId, string title, string body, string messageType = "user")
    {
        // messageType defaults to user, the same value ParseMessage assumes when a reply omits
        // message_type.
        var payload = new Dictionary<string, object?>
        {
            ["recipient_id"] = recipientId,
            ["title"] = title,
            ["body"] = body,
            ["message_type"] = messageType,
        };
        var root = await SendAsync(HttpMethod.Post, "/api/inbox", payload, "Failed to send message");
        return ParseMessage(MessageOf(root));
    }

    public async Task<InboxMessage> MarkReadAsync(string messageId)
    {
        // The id is escaped so that a value containing a slash or other reserved characters stays
        // one path segment. An empty dictionary is posted, so the request still carries a JSON
        // body of {}.
        var root = await SendAsync(HttpMethod.Post, $"/api/inbox/{Uri.EscapeDataString(messageId)}/read",
            new Dictionary<string, object?>(), $"Failed to mark message {messageId} read");
        return ParseMessage(MessageOf(root));
    }

    public async Task<int> MarkAllReadAsync()
    {
        var root = await SendAsync(HttpMethod.Post, "/api/inbox/read-all", new Dictionary<string, object?>(),
            "Failed to mark all messages read");
        // The count is read from marked first, then from count. A reply with neither, or a reply
        // that is not an object, reports 0 instead of failing.
        return root.ValueKind == JsonValueKind.Object ? TryGetInt(root, "marked") ?? TryGetInt(root, "count") ?? 0 : 0;
    }

    public async Task<int> GetUnreadCountAsync()
    {
        var root = await SendAsync(HttpMethod.Get, "/api/inbox/unread-count", null, "Failed to fetch unread count");
        return root.ValueKind == JsonValueKind.Object ? TryGetInt(root, "unread_count") ?? 0 : 0;
    }

    /// <summary>A reply may carry the message itself or wrap it under "message".</summary>
    private static JsonElement MessageOf(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty("message", out var inner) && inner.ValueKind == JsonValueKind.Object
            ? inner
            : root;

    /// <summary>
    /// A numeric id is kept as its text; a missing title or body reads as an empty string, and
    /// read is true only for a literal JSON true.
    /// </summary>
    private static InboxMessage ParseMessage(JsonElement item)
    {
        // Callers reach this through MessageOf, which returns the root unchanged when no object
        // sits under message. A reply that is not an object therefore ends here with status 0,
        // because no HTTP error occurred.
        if (item.ValueKind != JsonValueKind.Object)
        {
            throw new InboxException(0, "Inbox reply did not carry a message.");
        }
        // Example: an id of 42 becomes the text 42 through its raw JSON, while a null or boolean
        // id becomes empty text.
        var id = item.TryGetProperty("id", out var idEl)
            ? idEl.ValueKind switch
            {
                JsonValueKind.String => idEl.GetString() ?? string.Empty,
                JsonValueKind.Number => idEl.GetRawText(),
                _ => string.Empty,
            }
            : string.Empty;
        // RecipientId falls back to 0, but SenderId stays nullable, so a message with no sender
        // remains distinguishable. An empty {} reply still yields a message, with empty id, title
        // and body.
        return new InboxMessage(
            Id: id,
            SenderId: TryGetInt(item, "sender_id"),
            SenderEmail: TryGetString(item, "sender_email"),
            RecipientId: TryGetInt(item, "recipient_id") ?? 0,
            Title: TryGetString(item, "title") ?? string.Empty,
            Body: TryGetString(item, "body") ?? string.Empty,
            MessageType: TryGetString(item, "message_type") ?? "user",
            IsRead: item.TryGetProperty("is_read", out var readEl) && readEl.ValueKind == JsonValueKind.True,
            CreatedAt: TryGetString(item, "created_at"),
            ReadAt: TryGetString(item, "read_at"));
    }

    /// <summary>An empty 2xx body reads as an empty object; a malformed one throws with the 2xx code.</summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string path, Dictionary<string, object?>? payload, string failure)
    {
        // A null payload sends no body at all, as the GET calls do; every POST here passes a
        // dictionary, possibly an empty one.
        var request = new HttpRequestMessage(method, path);
        if (payload is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        }
        var response = await _api.SendAsync(request);
        // The body is read before the status check so that the error path can pull the server's
        // detail from it.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // Example: a 404 with no usable detail gives the message Failed to fetch unread count
            // (404).
            var fallback = $"{failure} ({(int)response.StatusCode})";
            throw new InboxException((int)response.StatusCode, ExtractDetailMessage(body, fallback));
        }
        if (string.IsNullOrWhiteSpace(body))
        {
            // Example: a 204 with an empty body becomes an empty object, so GetUnreadCountAsync
            // and MarkAllReadAsync both return 0.
            body = "{}";
        }
        try
        {
            // Clone detaches the root element from its JsonDocument, so the element stays usable
            // after this method returns.
            return JsonDocument.Parse(body).RootElement.Clone();
        }
        catch (JsonException)
        {
            // A parse failure carries a code in the 2xx range, which lets callers tell it apart
            // from an HTTP failure.
            throw new InboxException((int)response.StatusCode, "Inbox reply was not valid JSON");
        }
    }

    private static int? TryGetInt(JsonElement obj, string propertyName)
    {
        if (!obj.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        // Numbers with a fraction, such as 3.5, or outside the Int32 range give null. Numeric
        // strings such as "7" are accepted.
        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetInt32(out var i) => i,
            JsonValueKind.String when int.TryParse(value.GetString(), out var s) => s,
            _ => null,
        };
    }

    private static string? TryGetString(JsonElement obj, string propertyName) =>
        obj.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Accepts the three shapes of "detail": an object with "message", a plain string, or an array
    /// of objects whose "msg" strings are joined with "; ". Anything else yields the fallback.
    /// </summary>
    private static string ExtractDetailMessage(string body, string fallback)
    {
        try
        {
            var doc = JsonDocument.Parse(body).RootElement;
            // A body that is not JSON, including an empty one, throws inside Parse and lands in
            // the catch.
            if (doc.ValueKind == JsonValueKind.Object && doc.TryGetProperty("detail", out var detailProp))
            {
                // Example: a detail of [{msg:a},{msg:b},{x:1}] yields a; b, and the third entry is
                // dropped.
                var detail = detailProp.ValueKind switch
                {
                    JsonValueKind.Object => detailProp.TryGetProperty("message", out var msgProp) && msgProp.ValueKind == JsonValueKind.String ? msgProp.GetString() : null,
                    JsonValueKind.String => detailProp.GetString(),
                    JsonValueKind.Array => string.Join(
                        "; ",
                        detailProp.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("msg", out var msgProp) && msgProp.ValueKind == JsonValueKind.String ? msgProp.GetString() : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                    _ => null,
                };
                // An empty result, such as an array with no msg strings, also falls back.
                if (!string.IsNullOrEmpty(detail))
                {
                    return detail;
                }
            }
        }
        catch (JsonException)
        {
            // fall through to fallback
        }

        return fallback;
    }
}
