namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// XmEye PTZ <c>action=start</c> direction tokens, per the vendor SDK
/// debug handbook chapter 9.1 — including the single-token diagonals
/// and the combined zoom/focus steps. One source for the PTZ pad
/// and keyboard-joystick dispatch — the client's per-token
/// validation (<c>NvrCgiPollClient.PtzValidActions</c>) stays independent
/// as the transport's defensive layer.
/// </summary>
public static class PtzAction
{
    /// <summary>
    /// Send Stop to end a start action; the tokens are lowercase wire strings.
    /// </summary>
    public const string Stop = "stop";

    public const string Up = "up";
    public const string Down = "down";
    public const string Left = "left";
    public const string Right = "right";
    /// <summary>
    /// Diagonals are single tokens, not two directions sent together.
    /// </summary>
    public const string UpLeft = "upleft";
    public const string DownLeft = "downleft";
    public const string UpRight = "upright";
    public const string DownRight = "downright";

    /// <summary>
    /// Zoom and focus share the same dispatch path as the directions.
    /// </summary>
    public const string ZoomIn = "zoomin";
    public const string ZoomOut = "zoomout";
    public const string FocusNear = "focusnear";
    public const string FocusFar = "focusfar";
}
