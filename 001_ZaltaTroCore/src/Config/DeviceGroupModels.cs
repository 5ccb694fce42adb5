/*
 * Shapes device-group create and update requests, with every update field optional, plus an
 * exception that carries a numeric status code with its message.
 */
namespace ZaltaTro.Core.Config;

/// <summary>
/// Only Name must be supplied on create.
/// </summary>
public record DeviceGroupCreateRequest(
    string Name,
    string Description = "",
    int? ParentId = null,
    int? TemplateId = null,
    int AutoApply = 0);

public record DeviceGroupUpdateRequest(
    string? Name = null,
    string? Description = null,
    int? ParentId = null,
    int? TemplateId = null,
    int? AutoApply = null);

public class DeviceGroupsException : Exception
{
    public int StatusCode { get; }

    public DeviceGroupsException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}
