using System;
using System.Linq;

namespace ZaltaTro.Core.Diagnostics
{
    /// <summary>A single per-stream sampling point used to measure how the companion's decode load behaves as stream count increases.</summary>
    /// <param name="Timestamp">When the sample was taken.</param>
    /// <param name="StreamId">Identifier of the player/stream the sample came from.</param>
    /// <param name="CpuPercent">Process CPU usage attributed to the sample, in percent.</param>
    /// <param name="WorkingSetBytes">Process working set at the time of the sample.</param>
    /// <param name="DecodeFramesPerSecond">Recent decoded frame rate for the stream, when available.</param>
    /// <param name="VideoHardwareDecoder">Hardware decoder selected for the stream (for example <c>d3d11va</c>), or empty/null when software decoding.</param>
    /// <param name="DecodingBitRate">Decoding bit rate reported for the current media, when available.</param>
    /// <param name="IsBuffering">Whether the player reported buffering when sampled.</param>
    /// <param name="PacketBufferCount">Current packet buffer length reported by the player, when available.</param>
    public readonly record struct DecodeCapacitySample(
        DateTimeOffset Timestamp,
        string StreamId,
        double CpuPercent,
        long WorkingSetBytes,
        double DecodeFramesPerSecond,
        string? VideoHardwareDecoder,
        long DecodingBitRate,
        bool IsBuffering,
        int PacketBufferCount);

    /// <summary>Helpers for reading decode-capacity samples.</summary>
    public static class DecodeCapacitySampleExtensions
    {
        /// <summary>True when the sample reports a hardware video decoder rather than software decoding.</summary>
        public static bool IsHardwareAccelerated(this DecodeCapacitySample sample) =>
            !string.IsNullOrWhiteSpace(sample.VideoHardwareDecoder);
    }
}
