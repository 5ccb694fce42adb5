namespace ZaltaTro.Core.Config;

/// <summary>
/// One device-group as the API's <c>/api/device-groups</c> endpoints serialise it. Wire shape (snake_case):
/// <code>
/// {"id":1,"name":"Screens","description":"","parent_id":null,"template_id":1,
///  "auto_apply":0,"member_count":2,"members":[{"device_mac":"…","added_at":"…"}],
///  "created_by":"…","created_at":"…","updated_at":"…"}
/// </code>
/// </summary>
public record DeviceGroup(
    int                              Id,
    string                           Name,
    string                           Description,
    int?                             ParentId,
    int?                             TemplateId,
    int                              AutoApply,
    int                              MemberCount,
    IReadOnlyList<DeviceGroupMember> Members,
    string                           CreatedBy,
    string                           CreatedAt,
    string                           UpdatedAt);

/// <summary>
/// Both values are kept as raw strings; a missing field becomes an empty string, and AddedAt is
/// never parsed as a date.
/// </summary>
public record DeviceGroupMember(string DeviceMac, string AddedAt);
