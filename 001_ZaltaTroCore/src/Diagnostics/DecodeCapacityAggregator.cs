/*
 * Reduces many per-stream decode samples to one report: samples are grouped by stream ID, and the
 * grouped and raw sets each feed different report fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaTro.Core.Diagnostics
{
    /// <summary>Aggregates per-stream decode-capacity samples into a single report.</summary>
    public static class DecodeCapacityAggregator
    {
        /// <summary>
        /// Stream counts and hardware decoders come from the most recent sample per stream;
        /// CPU, working-set and frame-rate averages and peaks are taken across all samples.
        /// </summary>
        public static DecodeCapacityReport Aggregate(IReadOnlyCollection<DecodeCapacitySample> samples)
        {
            // Average and Max throw on an empty sequence, so empty input must return early.
            if (samples.Count == 0)
            {
                // The same shared instance is returned on every call.
                return DecodeCapacityReport.Empty;
            }

            // Stream IDs compare case-sensitively, so "cam1" and "Cam1" count as two streams;
            // samples at t1 and t2 for one stream keep only the t2 sample.
            var latestPerStream = samples
                .GroupBy(s => s.StreamId, StringComparer.Ordinal)
                .Select(g => g.OrderBy(s => s.Timestamp).Last())
                .ToArray();

            // Names are merged ignoring case, so "D3D11VA" and "d3d11va" give one entry; the !
            // relies on the filter dropping null or whitespace names.
            var hardwareDecoders = latestPerStream
                .Where(s => s.IsHardwareAccelerated())
                .Select(s => s.VideoHardwareDecoder!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // A stream sampled more often weighs more in the averages; the working-set cast
            // truncates (1.5 becomes 1), and the two stream counts always sum to StreamCount.
            return new DecodeCapacityReport(
                StreamCount: latestPerStream.Length,
                AverageCpuPercent: samples.Average(s => s.CpuPercent),
                PeakCpuPercent: samples.Max(s => s.CpuPercent),
                AverageWorkingSetBytes: (long)samples.Average(s => s.WorkingSetBytes),
                PeakWorkingSetBytes: samples.Max(s => s.WorkingSetBytes),
                AverageDecodeFramesPerSecond: samples.Average(s => s.DecodeFramesPerSecond),
                HardwareAcceleratedStreamCount: latestPerStream.Count(s => s.IsHardwareAccelerated()),
                SoftwareDecodedStreamCount: latestPerStream.Count(s => !s.IsHardwareAccelerated()),
                DistinctHardwareDecoders: hardwareDecoders);
        }
    }
}
