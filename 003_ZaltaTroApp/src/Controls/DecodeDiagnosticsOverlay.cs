/*
 * Shows decode diagnostics as five text lines over a playback surface. UpdateSample fills them
 * from a DecodeCapacitySample, and ShowAwaitingFirstSample puts dashes in the same lines.
 * Visibility is switched by collapsing the control. Padded labels and fixed-width numbers keep the
 * values aligned in a column.
 */
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Diagnostics;

namespace ZaltaTro.App.Controls
{
    /// <summary>
    /// Lightweight per-channel decode diagnostics overlay drawn on top of a
    /// playback surface.
    /// </summary>
    public partial class DecodeDiagnosticsOverlay : UserControl
    {
        public DecodeDiagnosticsOverlay()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Whether the overlay is currently visible.
        /// </summary>
        public bool IsOverlayVisible
        {
            get => Visibility == Visibility.Visible;
            // Collapsed frees the layout space. The getter is true only for Visible, so a Hidden
            // state set elsewhere reads as false, and toggling then makes the overlay visible.
            set => Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        public void ToggleVisibility()
        {
            IsOverlayVisible = !IsOverlayVisible;
        }

        /// <summary>
        /// Refresh the overlay with a fresh diagnostic snapshot.
        /// </summary>
        public void UpdateSample(DecodeCapacitySample sample)
        {
            // The ",6:F1" pads to six characters, so 29.97 renders as "  30.0".
            FpsText.Text = $"decode fps : {sample.DecodeFramesPerSecond,6:F1}";
            DecoderText.Text = sample.IsHardwareAccelerated()
                ? $"decoder    : hw ({sample.VideoHardwareDecoder})"
                : $"decoder    : software";
            BitrateText.Text = $"bitrate    : {FormatBitRate(sample.DecodingBitRate)}";
            BufferText.Text = sample.IsBuffering
                ? $"buffer     : BUFFERING ({sample.PacketBufferCount} pkt)"
                : $"buffer     : ok ({sample.PacketBufferCount} pkt)";
            CpuRamText.Text = $"cpu/ram    : {sample.CpuPercent,5:F1}% / {FormatBytes(sample.WorkingSetBytes)}";
        }

        /// <summary>
        /// Paints the placeholder state shown before the first sample arrives.
        /// </summary>
        public void ShowAwaitingFirstSample()
        {
            FpsText.Text = "decode fps : --";
            DecoderText.Text = "decoder    : --";
            BitrateText.Text = "bitrate    : --";
            BufferText.Text = "buffer     : --";
            CpuRamText.Text = "cpu/ram    : --";
        }

        /// <summary>
        /// Zero or negative rates show "--"; 4_500_000 gives "4.50 Mbps".
        /// </summary>
        private static string FormatBitRate(long bitsPerSecond)
        {
            if (bitsPerSecond <= 0)
            {
                return "--";
            }

            // 1 Mbps == 1_000_000 bps.
            double mbps = bitsPerSecond / 1_000_000.0;
            return $"{mbps:F2} Mbps";
        }

        /// <summary>
        /// Converts to binary megabytes and rounds to a whole number, so 157_286_400 bytes shows as
        /// "150 MB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            double mb = bytes / 1024.0 / 1024.0;
            return $"{mb:F0} MB";
        }
    }
}
