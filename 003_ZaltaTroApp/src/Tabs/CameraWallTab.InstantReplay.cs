/*
 * Handles the camera wall's instant replay button in two modes, chosen by whether the coordinator
 * already holds a replay buffer for the selected camera. If it holds none, the handler makes sure
 * device credentials exist, prompting for them and saving them when none are stored. It then
 * resolves a recording RTSP URL through the ONVIF media client and starts buffering under the
 * camera id. If a buffer is active, it asks the coordinator for a file and offset rewound by
 * InstantReplayRewindBy and opens that file in a player window.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ZaltaTro.App.Windows;
using ZaltaTro.Core.Auth;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Core.Events;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Localization;
using MQTTnet;
using ZaltaTro.Core.Mqtt;

namespace ZaltaTro.App.Tabs;

using ZaltaTro.Core.Recording;

public partial class CameraWallTab : UserControl, IDisposable
{
    private async void InstantReplayButton_Click(object? sender, RoutedEventArgs? e)
    {
        if (_selectedCamera == null) { StatusText.Text = _locale.Get("cameraWallTab.selectCameraFirst"); return; }
        var camera = _selectedCamera;
        var deviceId = camera.Id;
        // Invariant culture keeps the coordinator key identical for the same id whatever the UI
        // culture is.
        var idKey = deviceId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (!_instantReplayCoordinator.IsActive(idKey))
        {
            var cred = _deviceCredentialStore.LoadCredential(camera.Id);
            if (cred == null)
            {
                // Defaults come from the lowercased device type, and a null or unknown type gets
                // an empty password; they only prefill the prompt.
                var (defUser, defPass) = camera.DeviceType?.ToLowerInvariant() switch
                {
                    "camera_xai" => ("admin", "<camera-xai-default-password>"),
                    "camera_older" => ("admin", "<camera-older-default-password>"),
                    "nvr" => ("admin", "<nvr-default-password>"),
                    _ => ("admin", string.Empty),
                };
                var prompt = new DeviceCredentialPromptWindow(_locale, camera.Name, defUser, defPass);
                var owner = Window.GetWindow(this);
                if (owner != null) prompt.Owner = owner;
                // Cancelling or closing the dialog aborts without saving credentials or starting a
                // buffer.
                if (prompt.ShowDialog() != true) return;
                cred = new DeviceCredential(prompt.ResultUsername, prompt.ResultPassword);
                // Saved before resolving, so the entered credential stays stored even if starting
                // the replay fails below.
                _deviceCredentialStore.SaveCredential(camera.Id, cred.Username, cred.Password);
            }
            try
            {
                // ConfigureAwait(true) returns to the UI thread, which the StatusText writes after
                // these awaits require.
                var resolved = await NvrRecordingRtspResolver.ResolveAsync(
                    _onvifMediaClient, camera.RtspUrl, camera.Ip, cred.Username, cred.Password,
                    CancellationToken.None).ConfigureAwait(true);
                await _instantReplayCoordinator.StartAsync(idKey, resolved.Url, CancellationToken.None).ConfigureAwait(true);
                // For the fallback tier the masked URL is appended to the status text.
                StatusText.Text = resolved.Tier == NvrRecordingUrlTier.FallbackStream1
                    ? _locale.Get("cameraWallTab.instantReplayNotEnoughBuffer") + " (" + resolved.MaskedUrl + ")"
                    : _locale.Get("cameraWallTab.instantReplayNotEnoughBuffer");
            }
            catch (Exception ex) when (ex is FfmpegProvisioningException or IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // Only these exception types are shown with their message; any other exception
                // escapes this async void handler.
                StatusText.Text = _locale.Get("cameraWallTab.instantReplayNotEnoughBuffer") + " (" + ex.Message + ")";
            }
            // A starting press never opens playback; that needs a later press once the buffer is
            // active.
            return;
        }
        // A false result or a null target leaves nothing to play, so only a status message is
        // shown.
        if (!_instantReplayCoordinator.TryResolvePlaybackTarget(idKey, InstantReplayRewindBy, out var target)
            || target == null)
        {
            StatusText.Text = _locale.Get("cameraWallTab.instantReplayNotEnoughBuffer");
            return;
        }
        // Shown non-modally, so the wall stays usable while the clip is open.
        var playerWindow = new RecordingPlayerWindow();
        var recOwner = Window.GetWindow(this);
        if (recOwner != null) playerWindow.Owner = recOwner;
        playerWindow.Show();
        // Opens the buffered file paused at the offset inside it, with an empty detection list and
        // startIndex -1.
        await playerWindow.LoadAsync(
            new Uri(target.FilePath),
            new List<DetectionRowItem>(),
            startIndex: -1,
            startPosition: target.OffsetWithinFile,
            autoPlay: false);
    }

    internal sealed partial record SearchResultRow
    {
    }

    /// <summary>
    /// Available defaults to true and Reason to an empty string when only the first four values are
    /// given.
    /// </summary>
    internal sealed record LiveWallTile(int DeviceId, string Name, string StreamUrl, string Status, bool Available = true, string Reason = "");

    /// <summary>
    /// Camera is nullable, so a slot can carry an id without a Camera object.
    /// </summary>
    internal sealed record CameraSlot(int CameraId, Camera? Camera);
}
