namespace ZaltaTro.Core.Config
{
    /// <summary>自动重启计划请求。</summary>
    public record AcRebootScheduleRequest(bool Enable, int? Hour = null);
}
