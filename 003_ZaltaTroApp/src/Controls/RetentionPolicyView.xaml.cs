using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.Core.Localization;
using ZaltaTro.Core.Recording;
using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.App.Controls;

// Code-behind for RetentionPolicyView.xaml. Texts come from LocaleCatalog.Get; SetDisks feeds
// the disk list so the free-space fit can render against live data.
//
// Recalculate runs on every TextChanged; on a bad parse it swaps the result block to a stale
// marker and shows the input error, so the operator sees that a parameter needs fixing.
public partial class RetentionPolicyView : UserControl
{
    private readonly LocaleCatalog _locale;
    private IReadOnlyList<NvrDisk> _disks = Array.Empty<NvrDisk>();

    public RetentionPolicyView(LocaleCatalog locale)
    {
        InitializeComponent();
        _locale = locale;

        HeadingText.Text = _locale.Get("retentionPolicy.heading");
        SubheadingText.Text = _locale.Get("retentionPolicy.subheading");
        BitrateLabel.Text = _locale.Get("retentionPolicy.bitrateLabel");
        BitrateHint.Text = _locale.Get("retentionPolicy.bitrateHint");
        CamerasLabel.Text = _locale.Get("retentionPolicy.camerasLabel");
        DaysLabel.Text = _locale.Get("retentionPolicy.daysLabel");
        DutyLabel.Text = _locale.Get("retentionPolicy.dutyLabel");
        DutyHint.Text = _locale.Get("retentionPolicy.dutyHint");

        // Defaults are invariant-culture text so they parse under the same rules as typed input;
        // the trailing Recalculate fills the result block before any edit happens.
        BitrateBox.Text = "4";
        CamerasBox.Text = "8";
        DaysBox.Text = "14";
        DutyBox.Text = "1.0";
        Recalculate();
    }

    public void SetDisks(IReadOnlyList<NvrDisk> disks)
    {
        // A null list is treated as no disks, so RenderFit still shows the no-disks message
        // instead of throwing.
        _disks = disks ?? Array.Empty<NvrDisk>();
        Recalculate();
    }

    private void Input_TextChanged(object sender, TextChangedEventArgs e)
        => Recalculate();

    private void Recalculate()
    {
        var bitrateOk = TryReadPositive(BitrateBox.Text, out var bitrate);
        var daysOk = TryReadPositive(DaysBox.Text, out var days);
        var dutyOk = TryReadDuty(DutyBox.Text, out var duty);
        // Zero cameras is accepted here; RetentionEstimator decides whether that counts as
        // configured, which leads to the not-configured text rather than an input error.
        var camerasOk = int.TryParse(CamerasBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cameras) && cameras >= 0;

        // Any one bad field blocks the whole estimate; partial results are never rendered.
        if (!bitrateOk || !daysOk || !dutyOk || !camerasOk)
        {
            ShowInputError(_locale.Get("retentionPolicy.inputError"));
            return;
        }

        // A parse error and a valid-but-zero result are rendered differently — the
        // not-configured state is a calm status, not an error.
        HideInputError();

        var estimate = RetentionEstimator.Estimate(bitrate, cameras, days, duty);
        // Valid but unusable inputs clear every result line so nothing from an earlier estimate
        // remains.
        if (!estimate.HasInputs)
        {
            ResultText.Text = _locale.Get("retentionPolicy.notConfigured");
            PerCameraText.Text = string.Empty;
            FitText.Text = string.Empty;
            MaxDaysText.Text = string.Empty;
            return;
        }

        ResultText.Text = string.Format(CultureInfo.CurrentCulture,
            _locale.Get("retentionPolicy.result"), estimate.RequiredGb);

        PerCameraText.Text = string.Format(CultureInfo.CurrentCulture,
            _locale.Get("retentionPolicy.perCamera"), estimate.PerCameraGb, estimate.PerCameraCapBytes);

        // Only reached with parsed values, so the fit and max-days lines never use stale or
        // defaulted numbers.
        RenderFit(estimate, bitrate, cameras, duty);
    }

    private void RenderFit(RetentionEstimate estimate, double bitrate, int cameras, double duty)
    {
        var fit = RetentionEstimator.Fit(estimate, _disks);
        if (!fit.HasDisks)
        {
            // An empty list and a list whose disks all drop out of the fit are told apart by the
            // raw count, because the fit result only reports that no disks counted.
            FitText.Text = _disks.Count == 0
                ? _locale.Get("retentionPolicy.noDisks")
                : _locale.Get("retentionPolicy.allDisksFaulted");
            MaxDaysText.Text = string.Empty;
            return;
        }

        FitText.Text = fit.Fits
            ? string.Format(CultureInfo.CurrentCulture, _locale.Get("retentionPolicy.fits"), fit.FreeGb)
            : string.Format(CultureInfo.CurrentCulture, _locale.Get("retentionPolicy.shortfall"), fit.FreeGb, fit.ShortfallGb);

        // Max days uses the free space from the fit, so it changes when SetDisks supplies a new
        // list even if no input changed.
        var maxDays = RetentionEstimator.MaxRetentionDays(fit.FreeGb, bitrate, cameras, duty);
        MaxDaysText.Text = string.Format(CultureInfo.CurrentCulture,
            _locale.Get("retentionPolicy.maxDays"), maxDays);
    }

    // Invariant-culture parse so a decimal comma is rejected rather than silently accepted.
    private static bool TryReadPositive(string text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0;

    /// <summary>
    /// Duty is a fraction from 0 to 1 inclusive; 1.0 means continuous recording and values above 1
    /// are refused.
    /// </summary>
    private static bool TryReadDuty(string text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0 && value <= 1;

    private void ShowInputError(string message)
    {
        InputErrorText.Text = message;
        InputErrorText.Visibility = Visibility.Visible;
        // Don't keep showing the previous valid estimate once the inputs are invalid — that
        // would let the operator read a stale answer without noticing the input error.
        ResultText.Text = _locale.Get("retentionPolicy.staleResult");
        PerCameraText.Text = string.Empty;
        FitText.Text = string.Empty;
        MaxDaysText.Text = string.Empty;
    }

    private void HideInputError()
    {
        InputErrorText.Visibility = Visibility.Collapsed;
        InputErrorText.Text = string.Empty;
    }
}
