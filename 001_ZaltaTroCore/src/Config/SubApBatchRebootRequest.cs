using System.Collections.Generic;

namespace ZaltaTro.Core.Config
{
    /// <summary>batch_reboot 请求。</summary>
    public record SubApBatchRebootRequest(IReadOnlyList<string> ApMacs);
}
