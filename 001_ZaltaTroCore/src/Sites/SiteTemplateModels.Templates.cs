/*
 * Defines the data records for site templates: the outgoing template shape, create and update
 * requests, and stored version snapshots, each carrying a SiteTemplateConfig.
 * SiteTemplateException pairs an error message with a numeric status code.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Sites;

public record SiteTemplateOut(
    string Id,
    string? OrgId,
    string Name,
    string? Slug,
    string Description,
    string? Category,
    int Version,
    bool IsSystem,
    int UseCount,
    SiteTemplateConfig Config,
    string? ThumbnailUrl,
    string? CreatedBy,
    string? CreatedAt,
    string? UpdatedAt)
{
    /// <summary>
    /// Builds a placeholder for the given id with version 1, not system, zero uses, empty name and
    /// description, an empty config, and every nullable field null.
    /// </summary>
    public static SiteTemplateOut Empty(string id) =>
        new(id, null, string.Empty, null, string.Empty, null, 1, false, 0,
            SiteTemplateConfig.Empty(), null, null, null, null);
}

public record SiteTemplateCreateRequest(
    string Name,
    string Description,
    string? Category,
    SiteTemplateConfig Config,
    string? ThumbnailUrl = null);

/// <summary>
/// Every field defaults to null, so callers can set only some of them.
/// </summary>
public record SiteTemplateUpdateRequest(
    string? Name = null,
    string? Description = null,
    string? Category = null,
    SiteTemplateConfig? Config = null,
    string? ThumbnailUrl = null);

public record SiteTemplateVersion(
    int Id,
    string TemplateId,
    int Version,
    SiteTemplateConfig Config,
    string? ChangeSummary,
    int? ChangedBy,
    string? ChangedByName,
    string? CreatedAt);

public class SiteTemplateException : Exception
{
    public int StatusCode { get; }
    /// <summary>
    /// The status code is kept beside the message.
    /// </summary>
    public SiteTemplateException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}
