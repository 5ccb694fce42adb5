namespace ZaltaTro.Core.Config
{
    /// <summary>SubAP 单条指令结果。</summary>
    public record SubApCommandResult(bool Success, string? CommId, string? Message, string AcMac, string ApMac,
        int Status, string? AckStatus, string? RebootCommId, string? RebootStatus);
}
