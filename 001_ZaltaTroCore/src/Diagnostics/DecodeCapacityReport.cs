using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Diagnostics
{
    /// <summary>Aggregate view of how the companion's decode load behaved across many streams.</summary>
    public sealed record DecodeCapacityReport(
        int StreamCount,
        double AverageCpuPercent,
        double PeakCpuPercent,
        long AverageWorkingSetBytes,
        long PeakWorkingSetBytes,
        double AverageDecodeFramesPerSecond,
        int HardwareAcceleratedStreamCount,
        int SoftwareDecodedStreamCount,
        IReadOnlyList<string> DistinctHardwareDecoders)
    {
        /// <summary>An empty report, returned when no samples were recorded.</summary>
        public static DecodeCapacityReport Empty { get; } = new(
            StreamCount: 0,
            AverageCpuPercent: 0,
            PeakCpuPercent: 0,
            AverageWorkingSetBytes: 0,
            PeakWorkingSetBytes: 0,
            AverageDecodeFramesPerSecond: 0,
            HardwareAcceleratedStreamCount: 0,
            SoftwareDecodedStreamCount: 0,
            DistinctHardwareDecoders: Array.Empty<string>());
    }
}
