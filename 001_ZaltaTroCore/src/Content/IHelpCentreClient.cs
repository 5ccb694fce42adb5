/*
 * Declares help-centre reads: product and download searches with optional filters, and article
 * markdown by slug and language, all nullable.
 */
namespace ZaltaTro.Core.Content;

public interface IHelpCentreClient
{
    Task<IReadOnlyList<HelpProduct>?> SearchProductsAsync(string? query = null);

    Task<IReadOnlyList<HelpDownload>?> GetDownloadsAsync(string? category = null, string? product = null);

    Task<string?> GetArticleMarkdownAsync(string slug, string lang);
}
