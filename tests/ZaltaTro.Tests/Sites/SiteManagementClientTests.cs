using System.Text.Json;
using ZaltaTro.Core.Sites;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Sites;

/// <summary>Site template binding: the body names the template as the create and bulk-apply bodies do.</summary>
public class SiteManagementClientTests
{
    [Fact]
    public async Task Binding_a_template_sends_its_id_as_template_id()
    {
        var cloud = new FakeCloud().OnJson("POST", "/api/sites/7/bind-template", "{}");

        await new SiteManagementClient(cloud.Client()).BindTemplateAsync(7, "tpl-1");

        using var body = JsonDocument.Parse(cloud.Requests.Single().Body);
        Assert.Equal("tpl-1", body.RootElement.GetProperty("template_id").GetString());
    }
}
