using System.Net;
using System.Text.Json;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Surveillance;

public class StickyNotesTests
{
    private const string Note = """{"id":3,"device_id":"12","author_email":"ops@site.test","body":"Lens dirty","category":"warning","pinned":false,"created_at":"2024-05-01T10:00:00Z"}""";

    [Fact]
    public async Task Notes_are_listed_added_pinned_and_deleted_on_a_camera_and_rank_its_badge()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/devices/12/sticky-notes", $$"""[{{Note}},{"id":4,"body":"Check cable","category":"urgent","pinned":true},{"id":5},7]""")
            .On("POST", "/api/devices/12/sticky-notes", (_, body) => FakeCloud.Json(body.Replace("{", """{"id":9,"device_id":12,""")))
            .On("PATCH", "/api/devices/12/sticky-notes/3", (_, body) => FakeCloud.Json(Note.Replace("false", body.Contains("\"pinned\":true") ? "true" : "false")))
            .OnJson("DELETE", "/api/devices/12/sticky-notes/3", "", HttpStatusCode.NoContent);
        IStickyNotesClient client = new StickyNotesClient(cloud.Client());

        var notes = await client.GetNotesAsync(12);
        var added = await client.CreateNoteAsync(12, new StickyNoteCreate("Reboot \"NVR\" at 6", StickyNoteCategory.Info));
        var pinned = await client.UpdateNoteAsync(12, 3, new StickyNoteUpdate(null, null, true));
        await client.DeleteNoteAsync(12, 3);

        Assert.Equal(new[] { 3, 4, 5 }, notes.Select(n => n.Id));
        Assert.Equal(new StickyNote(3, 12, null, "ops@site.test", "Lens dirty", "warning", false, "2024-05-01T10:00:00Z", null), notes[0]);
        Assert.Equal(("", StickyNoteCategory.Info), (notes[2].Body, notes[2].Category));
        // The wall's badge takes the most severe category.
        Assert.Equal("urgent", notes.Select(n => n.Category).OrderByDescending(StickyNoteCategory.SeverityRank).First());
        Assert.Equal((9, "Reboot \"NVR\" at 6", "info"), (added.Id, added.Body, added.Category));
        Assert.True(pinned.Pinned);
        // An update sends only what changed: pinning leaves body and category out.
        Assert.Equal("""{"pinned":true}""", cloud.Requests[2].Body);
        Assert.Equal(HttpMethod.Delete, cloud.Requests[3].Method);
    }

    [Fact]
    public async Task Refusals_carry_the_status_and_an_unparseable_answer_differs_between_list_and_write()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/devices/1/sticky-notes", "<html/>")
            .OnJson("POST", "/api/devices/1/sticky-notes", "<html/>")
            .OnJson("DELETE", "/api/devices/1/sticky-notes/2", """{"detail":"Not your note"}""", HttpStatusCode.Forbidden)
            .OnJson("GET", "/api/devices/2/sticky-notes", """{"detail":{"message":"Device not found"}}""", HttpStatusCode.NotFound);
        var client = new StickyNotesClient(cloud.Client());

        Assert.Empty(await client.GetNotesAsync(1));
        var write = await Assert.ThrowsAsync<StickyNoteException>(() => client.CreateNoteAsync(1, new StickyNoteCreate("x", "info")));
        var delete = await Assert.ThrowsAsync<StickyNoteException>(() => client.DeleteNoteAsync(1, 2));
        var list = await Assert.ThrowsAsync<StickyNoteException>(() => client.GetNotesAsync(2));

        Assert.Equal(200, write.StatusCode);
        Assert.Equal((403, "Not your note"), (delete.StatusCode, delete.Message));
        Assert.Equal((404, "Device not found"), (list.StatusCode, list.Message));
        Assert.Equal("""{"body":"x","category":"info"}""", JsonSerializer.Serialize(JsonDocument.Parse(cloud.Requests[1].Body)));
    }
}
