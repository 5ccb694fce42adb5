/*
 * Turns button clicks into calls on three injected network helpers and renders their results into
 * grids and status lines. Ping and traceroute follow the same sequence: validate the trimmed
 * target, take a token from that operation's own load guard, disable the button, clear the grid,
 * await the client, then check the token before touching any UI. A run whose token reports
 * cancellation leaves the grid, the status text and the button alone. Capture uses no guard and
 * just keeps its button disabled for the whole fixed-length run.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Controls;
using ZaltaTro.Core.Async;
using ZaltaTro.Core.Diagnostics.NetworkTools;
using ZaltaTro.Core.Storage;
using DataGrid = System.Windows.Controls.DataGrid;

namespace ZaltaTro.App.Tabs
{
    /// <summary>
    /// Back-end for the Network Tools group: ping, traceroute, packet capture. This file is
    /// the wiring that turns clicks into the core helpers.
    ///
    /// The long-running operations (ping, traceroute, capture) are best-effort by nature --
    /// a host may not answer an echo probe -- so their failures are reported as a line of
    /// text on screen.
    /// </summary>
    public partial class NetworkToolsTab : UserControl
    {
        private readonly IIcmpPingClient _pingClient;
        private readonly ITracerouteClient _tracerouteClient;
        private readonly IPacketCaptureTool _captureTool;

        /// <summary>
        /// Chains to the injecting constructor with the concrete core helpers.
        /// </summary>
        public NetworkToolsTab()
            : this(new IcmpPingClient(), new TracerouteClient(), new NetshPacketCaptureTool())
        {
        }

        private readonly TabLoadGuard _pingGuard = new TabLoadGuard();
        private readonly TabLoadGuard _tracerouteGuard = new TabLoadGuard();

        public NetworkToolsTab(
            IIcmpPingClient pingClient,
            ITracerouteClient tracerouteClient,
            IPacketCaptureTool captureTool)
        {
            InitializeComponent();
            _pingClient = pingClient;
            _tracerouteClient = tracerouteClient;
            _captureTool = captureTool;
        }

        private async void PingRunButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var target = PingTargetBox.Text?.Trim();
            if (string.IsNullOrEmpty(target))
            {
                PingStatusText.Text = "Enter a host or IP to ping.";
                return;
            }

            // Each run takes a fresh token from the ping guard, and every check below asks it
            // whether this run's results should still reach the screen.
            var token = _pingGuard.BeginLoad();
            PingRunButton.IsEnabled = false;
            PingStatusText.Text = $"Pinging {target}...";
            PingResultsGrid.ItemsSource = null;

            try
            {
                PingRunResult result = await _pingClient.RunAsync(target, 4, 1000, token);

                // Cancelled while awaiting: return without writing results; the finally block then
                // also leaves the button disabled.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Round-trip time is shown only for Success outcomes, and a missing responding
                // address shows as a dash.
                PingResultsGrid.ItemsSource = result.Samples
                    .Select(s => new PingSampleRow(
                        s.Sequence,
                        s.Outcome.ToString(),
                        s.RespondingAddress ?? "-",
                        s.Outcome == EchoProbeOutcome.Success ? $"{s.RoundtripMs} ms" : "-"))
                    .ToList();

                // Zero replies gets its own message with no min/avg/max figures; e.g. 3 of 4
                // replies with 25 percent loss reads "3/4 replies, 25% loss, min/avg/max = ...",
                // and "0.#" turns 33.33 into 33.3.
                PingStatusText.Text = result.Received == 0
                    ? $"{target}: no replies ({result.Sent} sent, 100% loss)."
                    : $"{target}: {result.Received}/{result.Sent} replies, " +
                      $"{result.PacketLossPercent:0.#}% loss, " +
                      $"min/avg/max = {result.MinRoundtripMs}/{result.AvgRoundtripMs}/{result.MaxRoundtripMs} ms" +
                      (result.ResolvedAddress == null ? string.Empty : $" (resolved {result.ResolvedAddress})");
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                // Reached only while this run's token is not cancelled, per the filter on the
                // catch.
                PingStatusText.Text = "Ping failed: " + ex.Message;
            }
            finally
            {
                // The button is re-enabled only for a run that was not cancelled.
                if (!token.IsCancellationRequested)
                {
                    PingRunButton.IsEnabled = true;
                }
            }
        }

        private async void TracerouteRunButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var target = TracerouteTargetBox.Text?.Trim();
            if (string.IsNullOrEmpty(target))
            {
                TracerouteStatusText.Text = "Enter a host or IP to trace.";
                return;
            }

            // Uses its own guard, separate from ping, so the two operations' tokens are
            // independent.
            var token = _tracerouteGuard.BeginLoad();
            TracerouteRunButton.IsEnabled = false;
            TracerouteStatusText.Text = $"Tracing route to {target}...";
            TracerouteResultsGrid.ItemsSource = null;

            try
            {
                TracerouteRunResult result = await _tracerouteClient.RunAsync(target, 30, 1000, token);

                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Hops without an address show "* * *", and the round trip is printed only when a
                // value is present.
                TracerouteResultsGrid.ItemsSource = result.Hops
                    .Select(h => new TracerouteHopRow(
                        h.HopNumber,
                        h.Address ?? "* * *",
                        h.RoundtripMs is long ms ? $"{ms} ms" : "-",
                        h.Outcome.ToString()))
                    .ToList();

                // The hop count is the number of hops returned, whether or not the target was
                // reached.
                TracerouteStatusText.Text = result.Reached
                    ? $"Reached {target} in {result.Hops.Count} hop(s)."
                    : $"Did not reach {target} within {result.Hops.Count} hop(s).";
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                TracerouteStatusText.Text = "Traceroute failed: " + ex.Message;
            }
            finally
            {
                if (!token.IsCancellationRequested)
                {
                    TracerouteRunButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Length of every capture, also shown in the status caption as "15s".
        /// </summary>
        private static readonly TimeSpan CaptureDuration = TimeSpan.FromSeconds(15);

        /// <summary>
        /// No token or guard here, so the disabled button is what stops a second capture from
        /// starting before CaptureAsync finishes or throws.
        /// </summary>
        private async void CaptureRunButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CaptureRunButton.IsEnabled = false;
            CaptureStatusText.Text = $"Capturing for {CaptureDuration.TotalSeconds:0}s...";

            try
            {
                // Captures are written to a "Captures" folder under the user data path.
                var outputDirectory = UserDataPaths.Combine("Captures");

                PacketCaptureResult result =
                    await _captureTool.CaptureAsync(outputDirectory, CaptureDuration);

                // On success the status shows the tool's own Detail text as it stands.
                CaptureStatusText.Text = result.Detail;
            }
            catch (Exception ex)
            {
                CaptureStatusText.Text = "Capture failed: " + ex.Message;
            }
            finally
            {
                CaptureRunButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Flattened, preformatted row for the ping grid, with outcome, address and round trip
        /// already turned into text.
        /// </summary>
        private sealed record PingSampleRow(
            int Sequence,
            string OutcomeDisplay,
            string RespondingAddress,
            string RoundtripDisplay);

        /// <summary>
        /// Flattened, preformatted row for the traceroute grid, built the same way.
        /// </summary>
        private sealed record TracerouteHopRow(
            int HopNumber,
            string AddressDisplay,
            string RoundtripDisplay,
            string OutcomeDisplay);
    }
}
