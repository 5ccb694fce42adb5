/*
 * Drives an ONVIF PTZ camera from direction buttons that act on press-and-hold. The caller must
 * complete LoadAsync and obtain a profile token before any button has an effect. A press records
 * the button's Tag and restarts a 400 ms timer; if the button is still held when it ticks, a
 * continuous move is sent and _moving is set. Releasing or leaving the button then sends a stop,
 * while a release before the tick only cancels the timer. Moves and stops are fire-and-forget, and
 * failures appear in the status line.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Surveillance;
using System;
using System.Net.Http;
using System.Xml;

namespace ZaltaTro.App.Windows;

public partial class PtzControlWindow : Window
{
    private static readonly TimeSpan HoldThreshold = TimeSpan.FromMilliseconds(400);

    private readonly IOnvifPtzClient _ptzClient;
    private readonly LocaleCatalog _locale;
    private readonly string _deviceServiceUrl;
    private readonly string _username;
    private readonly string _password;
    private readonly System.Windows.Threading.DispatcherTimer _holdTimer;

    private string? _profileToken;
    /// <summary>
    /// Direction of the button currently held; it is cleared on release so that a later tick sends
    /// nothing.
    /// </summary>
    private string? _pendingDirection;
    /// <summary>
    /// True once a continuous move has been issued, so a release sends a stop only when a move
    /// actually started.
    /// </summary>
    private bool _moving;

    public PtzControlWindow(
        IOnvifPtzClient ptzClient,
        LocaleCatalog locale,
        string deviceServiceUrl,
        string username,
        string password)
    {
        InitializeComponent();
        _ptzClient = ptzClient;
        _locale = locale;
        _deviceServiceUrl = deviceServiceUrl;
        _username = username;
        _password = password;

        _holdTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = HoldThreshold
        };
        _holdTimer.Tick += HoldTimer_Tick;
    }

    public async Task LoadAsync()
    {
        _profileToken = await _ptzClient.GetProfileTokenAsync(_deviceServiceUrl, _username, _password);
    }

    private void DirectionButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_profileToken is null || sender is not Button btn || btn.Tag is not string direction)
        {
            return;
        }

        _pendingDirection = direction;
        // Stopping before starting restarts the interval, so each new press waits the full
        // threshold.
        _holdTimer.Stop();
        _holdTimer.Start();
    }

    private void DirectionButton_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        StopHoldAndSendStopIfMoving();
    }

    private void DirectionButton_MouseLeave(object sender, MouseEventArgs e)
    {
        StopHoldAndSendStopIfMoving();
    }

    private void StopHoldAndSendStopIfMoving()
    {
        _holdTimer.Stop();
        _pendingDirection = null;
        if (_moving)
        {
            _moving = false;
            _ = SendStopAsync();
        }
    }

    private void HoldTimer_Tick(object? sender, EventArgs e)
    {
        _holdTimer.Stop();
        if (_pendingDirection is null)
        {
            return;
        }

        _moving = true;
        _ = SendContinuousMoveAsync(_pendingDirection);
    }

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        _moving = false;
        _holdTimer.Stop();
        _pendingDirection = null;
        // Unlike a release, the Stop button sends a stop even when no move is known to be in
        // progress.
        _ = SendStopAsync();
    }

    /// <summary>
    /// Maps a button Tag to half-speed velocities: pan is positive to the right, tilt is positive
    /// upward and zoom is positive inward, and diagonals combine both axes. An unknown tag yields
    /// all zeros.
    /// </summary>
    private static (double PanX, double TiltY, double Zoom) VelocityFor(string direction) => direction switch
    {
        "up" => (0, 0.5, 0),
        "down" => (0, -0.5, 0),
        "left" => (-0.5, 0, 0),
        "right" => (0.5, 0, 0),
        "upleft" => (-0.5, 0.5, 0),
        "upright" => (0.5, 0.5, 0),
        "downleft" => (-0.5, -0.5, 0),
        "downright" => (0.5, -0.5, 0),
        "zoomin" => (0, 0, 0.5),
        "zoomout" => (0, 0, -0.5),
        _ => (0, 0, 0)
    };

    private async Task SendContinuousMoveAsync(string direction)
    {
        if (_profileToken is null)
        {
            return;
        }

        var (pan, tilt, zoom) = VelocityFor(direction);
        try
        {
            await _ptzClient.ContinuousMoveAsync(_deviceServiceUrl, _username, _password, _profileToken, pan, tilt, zoom);
            StatusText.Text = $"PTZ {direction} at {DateTime.Now:t}";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException or InvalidOperationException)
        {
            StatusText.Text = string.Format(_locale.Get("ptz.failed"), ex.Message);
        }
    }

    private async Task SendStopAsync()
    {
        if (_profileToken is null)
        {
            return;
        }

        try
        {
            await _ptzClient.StopAsync(_deviceServiceUrl, _username, _password, _profileToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException or InvalidOperationException)
        {
            StatusText.Text = string.Format(_locale.Get("ptz.failed"), ex.Message);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
