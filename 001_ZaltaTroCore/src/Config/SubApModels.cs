using System.Collections.Generic;

namespace ZaltaTro.Core.Config
{
    /// <summary>
    /// Sub-AP device info returned by <c>/apsystem/acsubapdev.html?act=list</c> or
    /// <c>/apsystem/apsubapdev.html?act=list</c>.
    /// </summary>
    public record SubApInfo(
        string ApMac,
        string Model,
        string Sn,
        bool Online,
        string ConfigSource,
        bool HasWifiConfig);

    /// <summary>Result of a sub-AP device list query.</summary>
    public record SubApListResult(
        string AcSn,
        IReadOnlyList<SubApInfo> Aps,
        int Count);

    /// <summary>Aggregated statistics for sub-AP devices.</summary>
    public record SubApStats(
        int Total,
        int Online,
        int Offline,
        IReadOnlyDictionary<string, int> ByModel);
}
