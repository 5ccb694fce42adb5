/*
 * Checks server address handling: ServerEndpoint.TrySet must reject bad input without changing the
 * shared BaseUrl or raising BaseUrlChanged, and ServerUrlValidator.TryNormalize must reduce
 * accepted input to an origin.
 */
using ZaltaTro.Core;

namespace ZaltaTro.Tests.Foundation;

/// <summary>
/// ServerEndpoint holds static state, so these tests join a named collection, and xUnit does not
/// run tests of one collection in parallel.
/// </summary>
[Collection("ServerEndpoint")]
public class ServerEndpointTests
{
    [Theory]
    [InlineData("ftp://files.site.test", ServerUrlError.UnsupportedScheme)]
    [InlineData("http://", ServerUrlError.NotAUrl)]
    public void Rejected_address_leaves_the_server_unchanged(string input, ServerUrlError expected)
    {
        // Snapshot taken before the call. A rejected input must hand back this same value as
        // normalized, and BaseUrl must still equal it afterwards.
        var before = ServerEndpoint.BaseUrl;
        string? raised = null;
        void OnChanged(string url) => raised = url;
        ServerEndpoint.BaseUrlChanged += OnChanged;
        try
        {
            var ok = ServerEndpoint.TrySet(input, out var normalized, out var error, out var changed);

            Assert.False(ok);
            Assert.Equal(expected, error);
            Assert.False(changed);
            Assert.Equal(before, normalized);
            Assert.Equal(before, ServerEndpoint.BaseUrl);
            Assert.Null(raised);
        }
        finally
        {
            ServerEndpoint.BaseUrlChanged -= OnChanged;
        }
    }

    [Theory]
    [InlineData("cloud.site.test:8080", "http://cloud.site.test:8080")]
    [InlineData("https://cloud.site.test/api/v1/?session=abc#x", "https://cloud.site.test")]
    [InlineData("  ", ServerEndpoint.DefaultBaseUrl)]
    public void Accepted_address_is_normalised_to_an_origin(string input, string expected)
    {
        Assert.True(ServerUrlValidator.TryNormalize(input, out var normalized, out var error));
        Assert.Equal(ServerUrlError.None, error);
        Assert.Equal(expected, normalized);
    }
}
