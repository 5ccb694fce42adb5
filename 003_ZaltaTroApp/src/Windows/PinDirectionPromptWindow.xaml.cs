/*
 * Prompts for a map camera pin's direction and field of view as invariant-culture numbers,
 * prefilled with the current values, or 0 and 60 when none are given. OK runs TryParseInputs. On
 * success it stores the values in the Result properties and closes with DialogResult true;
 * otherwise it shows the localized error and keeps the dialog open. Cancel closes with
 * DialogResult false.
 */
using System.Globalization;
using ZaltaTro.Core.Localization;

namespace ZaltaTro.App.Windows;

/// <summary>
/// Lightweight numeric entry prompt for an electronic-map camera pin's
/// direction and field of view.
/// </summary>
public partial class PinDirectionPromptWindow
{
    private readonly LocaleCatalog _locale;

    public double ResultDirectionDegrees { get; private set; }
    public double ResultFovDegrees { get; private set; }

    public PinDirectionPromptWindow(
        LocaleCatalog locale,
        double? currentDirectionDegrees,
        double? currentFovDegrees)
    {
        InitializeComponent();
        _locale = locale;
        // Formatting with the invariant culture matches the invariant parsing in TryParseInputs,
        // so a value such as 12.5 round-trips whatever the user's decimal separator.
        DirectionBox.Text = (currentDirectionDegrees ?? 0).ToString(CultureInfo.InvariantCulture);
        FovBox.Text = (currentFovDegrees ?? 60).ToString(CultureInfo.InvariantCulture);
        Loaded += (_, _) => DirectionBox.Focus();
    }

    private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OkButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!TryParseInputs(DirectionBox.Text, FovBox.Text, out double direction, out double fov))
        {
            ErrorText.Text = _locale.Get("electronicMap.directionPrompt.invalidValue");
            ErrorText.Visibility = System.Windows.Visibility.Visible;
            return;
        }

        ResultDirectionDegrees = direction;
        ResultFovDegrees = fov;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Accepts a direction in [0, 360] and a field of view in [1, 180], both inclusive, and rejects
    /// NaN, infinities and unparsable text. For example, "370" fails, while "1e2" parses as 100
    /// because NumberStyles.Float allows exponents. Both out values stay 0 on failure.
    /// </summary>
    internal static bool TryParseInputs(string directionText, string fovText, out double directionDegrees, out double fovDegrees)
    {
        directionDegrees = 0;
        fovDegrees = 0;
        if (!double.TryParse(directionText, NumberStyles.Float, CultureInfo.InvariantCulture, out double direction)
            || !double.IsFinite(direction)
            || direction is < 0 or > 360)
        {
            return false;
        }

        if (!double.TryParse(fovText, NumberStyles.Float, CultureInfo.InvariantCulture, out double fov)
            || !double.IsFinite(fov)
            || fov is < 1 or > 180)
        {
            return false;
        }

        directionDegrees = direction;
        fovDegrees = fov;
        return true;
    }
}
