/*
 * Lets an operator unlock one access door, record it as locked, or open a live view of its linked
 * camera. Each door action asks for confirmation first; the unlock asks for a typed confirmation.
 * Both actions then share one runner that disables the door buttons, awaits the client call and
 * writes the outcome into the status text. The camera button works only when a linked camera was
 * supplied.
 */
using System;
using System.Windows;
using ZaltaTro.App.Controls;
using ZaltaTro.Core.Access;
using ZaltaTro.Core.Fleet;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Door control panel for one access door: unlock/close it and jump to its linked
/// camera's live view. Errors are surfaced inline rather than thrown.
/// </summary>
public partial class DoorControlWindow : Window
{
    private readonly IAccessControlClient _accessClient;
    private readonly AccessDoor _door;
    private readonly ILiveViewClient _liveViewClient;
    /// <summary>
    /// May be null. In that case the camera button starts disabled, and its click handler also
    /// returns early.
    /// </summary>
    private readonly FleetDevice? _linkedCamera;
    private readonly LocaleCatalog _locale;

    public DoorControlWindow(
        IAccessControlClient accessClient,
        AccessDoor door,
        ILiveViewClient liveViewClient,
        FleetDevice? linkedCamera,
        LocaleCatalog locale)
    {
        InitializeComponent();
        _accessClient = accessClient;
        _door = door;
        _liveViewClient = liveViewClient;
        _linkedCamera = linkedCamera;
        _locale = locale;

        DoorNameText.Text = door.Name;
        ViewLinkedCameraButton.IsEnabled = _linkedCamera != null;
    }

    private async void OpenDoorButton_Click(object sender, RoutedEventArgs e)
    {
        // The door name is passed as the last argument of the typed confirmation. Unless the user
        // confirms, nothing is sent to the access client.
        var confirmed = ConfirmationDialog.AskTyped(
            Window.GetWindow(this),
            "Physically unlock door",
            $"Send an MQTT unlock command to \"{_door.Name}\"? This physically actuates the door.",
            _door.Name);
        if (!confirmed)
            return;

        // The action text is spliced into every status message; for a door named "Lobby", success
        // reads: Door "Lobby" unlocked.
        await ExecuteDoorActionAsync("unlocked", () => _accessClient.OpenDoorAsync(_door.Id));
    }

    private async void CloseDoorButton_Click(object sender, RoutedEventArgs e)
    {
        var confirmed = ConfirmationDialog.Ask(
            Window.GetWindow(this),
            "Record door close",
            $"Record a lock status for \"{_door.Name}\"? This does not send a physical re-lock command.");
        if (!confirmed)
            return;

        // This goes through the same runner as the unlock. As the prompt states, it records a lock
        // status rather than sending a physical re-lock.
        await ExecuteDoorActionAsync("recorded as locked", () => _accessClient.CloseDoorAsync(_door.Id));
    }

    private async System.Threading.Tasks.Task ExecuteDoorActionAsync(
        string action,
        Func<System.Threading.Tasks.Task<DoorActionResult>> operation)
    {
        // The door buttons are disabled before the await so a second action cannot start while one
        // is pending. The finally block re-enables them on every path, including failures.
        SetBusy(true);
        try
        {
            // The service can answer without an error while the action failed; only a Status of
            // "failed" (any case) counts as that.
            var result = await operation();
            // The comparison ignores case, so "Failed" or "FAILED" count as failure too. Any other
            // status, including null, is reported as success.
            StatusText.Text = string.Equals(result.Status, "failed", StringComparison.OrdinalIgnoreCase)
                ? $"Could not {action} \"{_door.Name}\": the door service reported a failure."
                : $"Door \"{_door.Name}\" {action}.";
        }
        catch (System.Net.Http.HttpRequestException ex)
        {
            // HTTP-level errors show the exception message. The generic catch below gives the same
            // wording for any other exception.
            StatusText.Text = $"Could not {action} \"{_door.Name}\": {ex.Message}";
        }
        catch (System.Threading.Tasks.TaskCanceledException)
        {
            // A cancelled task is reported as an unknown outcome, not as a failure, because the
            // command may already have reached the door.
            StatusText.Text =
                $"Response timed out for \"{_door.Name}\" ({action}); outcome unknown -- the request may still have gone through. Check the door or linked camera before retrying.";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Could not {action} \"{_door.Name}\": {ex.Message}";
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Only the two door action buttons are toggled; the camera and close buttons stay usable while
    /// an action runs.
    /// </summary>
    private void SetBusy(bool busy)
    {
        BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        OpenDoorButton.IsEnabled = !busy;
        CloseDoorButton.IsEnabled = !busy;
    }

    private void ViewLinkedCameraButton_Click(object sender, RoutedEventArgs e)
    {
        if (_linkedCamera == null)
            return;

        // Owning the live view ties it to this window, so it closes when this window closes. It is
        // still shown non-modally, so the door controls stay usable.
        var window = new LiveViewWindow(_liveViewClient, _linkedCamera, _locale)
        {
            Owner = this,
        };
        window.Show();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
