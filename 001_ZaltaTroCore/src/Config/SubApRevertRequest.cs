namespace ZaltaTro.Core.Config
{
    /// <summary>revert 指令请求。</summary>
    public record SubApRevertRequest(string CommId);
}
