using System;

namespace ZaltaTro.Core.Config
{
    /// <summary>SubAP 指令状态。</summary>
    public record SubApCommandStatus(int Id, string AcMac, string TargetApMac, string CommId,
        string CommandType, int Status, string? StatusMessage, int RetryCount,
        DateTime? CreatedAt, DateTime? UpdatedAt);
}
