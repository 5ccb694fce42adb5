/*
 * Drives InboxClient and InboxStreamClient against a fake cloud. It covers paging, sending,
 * marking read and unread counts over REST, the error mapping for a refused send, and a
 * server-sent event stream raising events until it is stopped.
 */
using System.Net;
using System.Text;
using ZaltaTro.Core.Inbox;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Inbox;

public class InboxClientTests
{
    [Fact]
    public async Task Messages_are_paged_sent_and_marked_read()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/inbox", """{"messages":[{"id":101,"sender_id":2,"recipient_id":5,"title":"Hi","is_read":false}],"total":41,"unread_count":3}""")
            .OnJson("POST", "/api/inbox", """{"message":{"id":"m-2","recipient_id":7,"title":"Re","body":"b","message_type":"user"}}""")
            .OnJson("POST", "/api/inbox/101/read", """{"id":101,"is_read":true}""")
            .OnJson("POST", "/api/inbox/read-all", """{"marked":3}""")
            .OnJson("GET", "/api/inbox/unread-count", """{"unread_count":0}""");
        var client = new InboxClient(cloud.Client());

        // Asking for page 3 with unreadOnly adds a fixed per_page of 20 to the query. Page 3 is
        // echoed into the result, because the response carries no page field.
        var page = await client.GetMessagesAsync(page: 3, unreadOnly: true);
        var sent = await client.SendMessageAsync(7, "Re", "b");
        var read = await client.MarkReadAsync("101");

        Assert.Equal("/api/inbox?page=3&per_page=20&unread_only=true", cloud.Requests[0].PathAndQuery);
        // The numeric id 101 is read as the string "101".
        Assert.Equal(("101", 41, 3, 3), (page.Messages[0].Id, page.Total, page.Page, page.UnreadCount));
        Assert.Equal("""{"recipient_id":7,"title":"Re","body":"b","message_type":"user"}""", cloud.Requests[1].Body);
        Assert.Equal(("m-2", 7, true), (sent.Id, sent.RecipientId, read.IsRead));
        Assert.Equal((3, 0), (await client.MarkAllReadAsync(), await client.GetUnreadCountAsync()));
    }

    [Fact]
    public async Task A_refused_send_throws_the_inbox_exception()
    {
        var cloud = new FakeCloud().OnJson("POST", "/api/inbox", """{"detail":"Recipient not found"}""", HttpStatusCode.NotFound);

        var ex = await Assert.ThrowsAsync<InboxException>(() => new InboxClient(cloud.Client()).SendMessageAsync(9, "t", "b"));

        Assert.Equal((404, "Recipient not found"), (ex.StatusCode, ex.Message));
    }

    [Fact]
    public async Task Stream_events_raise_unread_totals_and_new_messages_until_stopped()
    {
        // A keep-alive comment line comes first and must be ignored. Then come new_message with
        // count 4 and read with count 2.
        const string events = ": keep-alive\n\nevent: new_message\ndata: {\"unread_count\": 4}\n\nevent: read\ndata: {\"unread_count\": 2}\n\n";
        var cloud = new FakeCloud().On("GET", "/api/inbox/stream", (_, _) =>
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(events, Encoding.UTF8, "text/event-stream") });
        // The recorded stream request carries the "Bearer tok" header, as the last assertion
        // checks.
        var stream = new InboxStreamClient(new HttpClient(cloud), cloud.Client("tok"));
        var counts = new List<int>();
        var messages = 0;
        var done = new TaskCompletionSource();
        stream.NewMessageReceived += () => Interlocked.Increment(ref messages);
        stream.UnreadCountChanged += count =>
        {
            lock (counts) counts.Add(count);
            // Count 2 comes from the last event, so completing here means both events were
            // handled. Handlers may run off the test thread, which is why the list is locked and
            // the counter uses Interlocked.
            if (count == 2) done.TrySetResult();
        };

        stream.Start();
        await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
        stream.Stop();

        // Only the first two counts are checked, so further events arriving before Stop do not
        // fail the test.
        Assert.Equal([4, 2], counts.Take(2));
        // Only new_message raises NewMessageReceived; the read event only changes the unread
        // count.
        Assert.Equal(1, messages);
        Assert.Equal("Bearer tok", cloud.Requests[0].Authorization);
    }
}
