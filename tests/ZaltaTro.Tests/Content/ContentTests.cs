/*
 * Covers the content clients: HelpCentreClient with HelpCategoryTreeBuilder, VideoCenterClient
 * with VideoWatchProgressStore, and ProductCatalogClient. The last theory covers the way all three
 * map a refusal to an exception. Non-JSON answers come from the Text helper, and the progress file
 * lives in a TempDir, which is disposed at the end of its test.
 */
using System.Net;
using System.Text;
using ZaltaTro.Core.Content;
using ZaltaTro.Tests.Support;
using ZaltaTro.Tests.Surveillance;

namespace ZaltaTro.Tests.Content;

public class ContentTests
{
    /// <summary>
    /// Builds a response with a given media type, so a route can answer with markdown or with an
    /// HTML page instead of JSON.
    /// </summary>
    private static HttpResponseMessage Text(string body, string mediaType, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, mediaType) };

    [Fact]
    public async Task The_help_centre_lists_products_in_a_category_tree_downloads_and_an_article_in_english_when_the_locale_has_none()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/help/products", """
                {"success":true,"products":[
                  {"id":1,"goods_name":"NVR-16","group_name":"Recorders","category_name":"NVR","slug":"nvr-16","download_count":"2",
                   "downloads":[{"download_id":11,"title":"Firmware","file_url":"https://dl.test/fw.bin"}]},
                  {"id":2,"goods_name":"NVR-8","group_name":"Recorders","category_name":"NVR"},
                  {"id":3,"goods_name":"Bracket","category_name":""},
                  "junk"]}
                """)
            .OnJson("GET", "/api/help/downloads", """{"items":[{"id":11,"title":"Firmware","cat_id":"4","release_time":"2024-04-01"}]}""")
            .On("GET", "/docs/help/zh/nvr-setup.md", (_, _) => Text("<html>SPA</html>", "text/html"))
            .On("GET", "/docs/help/en/nvr-setup.md", (_, _) => Text("# Set up the NVR", "text/markdown"));
        var client = new HelpCentreClient(cloud.Client());

        var products = await client.SearchProductsAsync("nvr & cam");
        var tree = HelpCategoryTreeBuilder.Build(products);
        var downloads = await client.GetDownloadsAsync("firmware", "nvr-16");
        var article = await client.GetArticleMarkdownAsync("nvr-setup", "zh");

        // The search term is escaped, with the space as %20 and & as %26.
        Assert.Equal("/api/help/products?search=nvr%20%26%20cam", cloud.Requests[0].PathAndQuery);
        Assert.Equal(new[] { 1, 2, 3 }, products.Select(p => p.Id));
        Assert.Equal((2, "https://dl.test/fw.bin"), (products[0].DownloadCount, products[0].Downloads[0].FileUrl));
        // Trace: NVR-16 and NVR-8 give "Recorders" a count of 2. The bracket has no group, so it
        // falls under UngroupedLabel with 1, and its empty category becomes the UncategorizedLabel
        // child.
        Assert.Equal(new[] { ("Recorders", 2), (HelpCategoryTreeBuilder.UngroupedLabel, 1) }, tree.Select(n => (n.Label, n.Count)));
        Assert.Equal(HelpCategoryTreeBuilder.UncategorizedLabel, tree[1].Children[0].Label);
        // Filtering with no group and the uncategorized label returns only the bracket.
        Assert.Equal(new[] { 3 }, HelpCategoryTreeBuilder.Filter(products, null, HelpCategoryTreeBuilder.UncategorizedLabel).Select(p => p.Id));
        // A product slug is no numeric id, so only the category filters the downloads.
        Assert.Equal("/api/help/downloads?category=firmware", cloud.Requests[1].PathAndQuery);
        // cat_id "4" is read as 4, and release_time is kept as text.
        Assert.Equal((4, "2024-04-01"), (downloads[0].CatId, downloads[0].ReleaseTime));
        Assert.Equal("# Set up the NVR", article);
    }

    [Fact]
    public async Task A_missing_article_is_an_error_not_a_fallback_and_a_non_markdown_answer_in_both_locales_is_empty()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/docs/help/de/gone.md", """{"detail":"No such article"}""", HttpStatusCode.NotFound)
            .On("GET", "/docs/help/de/spa.md", (_, _) => Text("<html/>", "text/html"))
            .On("GET", "/docs/help/en/spa.md", (_, _) => Text("<html/>", "text/html"));
        var client = new HelpCentreClient(cloud.Client());

        var ex = await Assert.ThrowsAsync<HelpCentreException>(() => client.GetArticleMarkdownAsync("gone", "de"));
        // Both locales answer with HTML, so the result is an empty string, not an exception.
        var empty = await client.GetArticleMarkdownAsync("spa", "de");

        Assert.Equal((404, "No such article"), (ex.StatusCode, ex.Message));
        Assert.Single(cloud.Requests, r => r.PathAndQuery.Contains("gone"));
        Assert.Equal(string.Empty, empty);
    }

    [Fact]
    public async Task The_video_center_lists_tutorials_by_category_and_remembers_how_far_each_was_watched()
    {
        using var dir = new TempDir();
        var cloud = new FakeCloud().OnJson("GET", "/api/help/videos", """
            {"videos":[{"id":"v1","title_key":"t1","category":"nvr & setup","featured":true,"series_index":2,"self_hosted_url":{"en":"https://v.test/en.mp4","zh":"https://v.test/zh.mp4"}},
                       {"id":"v2","featured":"true","self_hosted_url":"https://v.test/x.mp4","series_index":1.5},
                       {"id":"v3","featured":true,"youtube_id":"abc"}]}
            """);
        var client = new VideoCenterClient(cloud.Client());

        var videos = await client.GetVideosByCategoryAsync("nvr & setup");
        // Ordering puts a missing series index last. Trace: v1 (2) comes first, then v3 (none). v2
        // is left out because its featured string is not read as true.
        var featured = videos.Where(v => v.Featured).OrderBy(v => v.SeriesIndex ?? int.MaxValue).Select(v => v.Id);
        var progress = new VideoWatchProgressStore(dir["video_progress.json"]);
        // Trace: 85.6 of 100 seconds is stored as position 85, cut to whole seconds, and percent
        // 86, rounded.
        progress.SaveProgress("v1", TimeSpan.FromSeconds(85.6), TimeSpan.FromSeconds(100));
        // A zero duration gives percent 0 instead of dividing by zero.
        progress.SaveProgress("v3", TimeSpan.FromSeconds(30), TimeSpan.Zero);

        Assert.Equal("/api/help/videos?category=nvr%20%26%20setup", cloud.Requests[0].PathAndQuery);
        Assert.Equal(new[] { "v1", "v3" }, featured);
        Assert.Equal(("https://v.test/en.mp4", "https://v.test/zh.mp4"), (videos[0].SelfHostedUrlEn, videos[0].SelfHostedUrlZh));
        // A plain-string URL fills neither locale URL, and 1.5 is not a whole number, so
        // SeriesIndex is null.
        Assert.Equal((null, null, (int?)null), (videos[1].SelfHostedUrlEn, videos[1].YoutubeId, videos[1].SeriesIndex));
        // The next start reads what was saved; 86 % counts as watched, an unknown length as 0 %.
        var reopened = new VideoWatchProgressStore(dir["video_progress.json"]);
        Assert.Equal(new VideoWatchProgress(85, 86, true), reopened.GetProgress("v1"));
        Assert.Equal(new VideoWatchProgress(30, 0, false), reopened.GetProgress("v3"));
        // An id that was never saved returns the shared None instance itself.
        Assert.Same(VideoWatchProgress.None, reopened.GetProgress("v2"));
    }

    [Fact]
    public async Task The_catalogue_reads_categories_with_their_products_and_documents()
    {
        var cloud = new FakeCloud().OnJson("GET", "/api/product-catalog/categories", """
            {"categories":[{"id":"cams","name":"Cameras","products":[{"model":"IPC-4","title":"Dome","tags":["poe",3,"ir"],
                             "documents":{"qig":"https://d.test/qig.pdf","datasheet":"https://d.test/ds.pdf"}},{"title":"No model"}],"last_synced":"2024-05-01"},
                           {"id":"nvr","name":"Recorders","error":"vendor feed down"}]}
            """);

        var categories = await new ProductCatalogClient(cloud.Client()).GetCategoriesAsync();

        Assert.Equal(new[] { "Cameras", "Recorders" }, categories.Select(c => c.Name));
        var dome = categories[0].Products[0];
        // The number 3 is dropped from the tags, and only the strings remain.
        Assert.Equal(new[] { "poe", "ir" }, dome.Tags);
        // The two URLs land in the first and the last of the five document slots, and the other
        // three are null.
        Assert.Equal(new ProductCatalogDocuments("https://d.test/qig.pdf", null, null, null, "https://d.test/ds.pdf"), dome.Documents);
        // A missing model becomes "", and a missing documents object gives all five slots as null.
        Assert.Equal("", categories[0].Products[1].Model);
        Assert.Equal(new ProductCatalogDocuments(null, null, null, null, null), categories[0].Products[1].Documents);
        // A category with an error and no products key gets an empty list, not null.
        Assert.Equal(("vendor feed down", 0), (categories[1].Error, categories[1].Products.Count));
    }

    [Theory]
    [InlineData("/api/help/videos", typeof(VideoCenterException))]
    [InlineData("/api/product-catalog/categories", typeof(ProductCatalogException))]
    [InlineData("/api/help/products", typeof(HelpCentreException))]
    public async Task Each_content_client_reports_a_refusal_with_the_servers_reason(string path, Type exceptionType)
    {
        // Here the detail is an object rather than a string, and its nested "message" must become
        // the exception message.
        var cloud = new FakeCloud().OnJson("GET", path, """{"detail":{"code":"x","message":"Maintenance window"}}""", HttpStatusCode.ServiceUnavailable);
        var api = cloud.Client();
        // Chooses the call by path. The default arm covers the help products route.
        Func<Task> call = path switch
        {
            "/api/help/videos" => () => new VideoCenterClient(api).GetAllVideosAsync(),
            "/api/product-catalog/categories" => () => new ProductCatalogClient(api).GetCategoriesAsync(),
            _ => () => new HelpCentreClient(api).SearchProductsAsync(),
        };

        // Record.ExceptionAsync gives null when nothing is thrown, and the type check below then
        // fails.
        var ex = await Record.ExceptionAsync(call);

        // IsType wants the exact type, so a subclass would not pass here.
        Assert.IsType(exceptionType, ex);
        Assert.Equal("Maintenance window", ex!.Message);
        Assert.Equal(503, (int)exceptionType.GetProperty("StatusCode")!.GetValue(ex)!);
    }
}
