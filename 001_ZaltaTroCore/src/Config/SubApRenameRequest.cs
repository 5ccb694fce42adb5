namespace ZaltaTro.Core.Config
{
    /// <summary>rename 请求。</summary>
    public record SubApRenameRequest(string? Name = null, string? WebloginPwd = null);
}
