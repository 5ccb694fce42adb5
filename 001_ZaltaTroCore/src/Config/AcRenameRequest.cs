namespace ZaltaTro.Core.Config
{
    /// <summary>AC rename 请求。</summary>
    public record AcRenameRequest(string? Name = null, string? WebloginPwd = null);
}
