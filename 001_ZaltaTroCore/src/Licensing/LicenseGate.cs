using System;

namespace ZaltaTro.Core.Licensing;

/// <summary>The gate's decision for one evaluation.</summary>
/// <param name="ManagedFeaturesEnabled">
/// True when managed surfaces (device management, streaming, dashboard) are allowed.
/// </param>
/// <param name="Status">The verdict that produced the decision.</param>
/// <param name="ExpiresAt">The token expiry; null when there is no valid token.</param>
/// <param name="ShowBanner">True when the UI should show a licensing banner.</param>
/// <param name="BannerMessage">The banner text; empty when <paramref name="ShowBanner"/> is false.</param>
public sealed record LicenseGateDecision(
    bool ManagedFeaturesEnabled,
    LicenseStatus Status,
    DateTimeOffset? ExpiresAt,
    bool ShowBanner,
    string BannerMessage);

/// <summary>
/// The pure (non-UI) evaluation at the heart of the desktop license gate: given a
/// <see cref="LicenseResult"/> verdict it decides whether the three managed surfaces —
/// device management, streaming/viewing, and the dashboard — are allowed, whether to
/// show a banner, and what text to show.
///
/// Pure policy rules:
/// - <see cref="LicenseStatus.Valid"/> — enabled; banner only inside
///   <see cref="ExpiryWarningDays"/> of expiry, and the message gives the expiry date.
/// - <see cref="LicenseStatus.Expired"/> — the full managed lockout: disabled, banner.
/// - <see cref="LicenseStatus.Invalid"/> — disabled, banner.
/// - <see cref="LicenseStatus.Unlicensed"/> — disabled with a banner under
///   <see cref="UnlicensedPolicy.Deny"/>, otherwise enabled with a grace-period banner.
/// - Any other status — disabled, banner.
///
/// The evaluation time is an input, not read from the clock, so this is deterministic
/// under test.
/// </summary>
public static class LicenseGate
{
    /// <summary>The days-before-expiry window inside which a banner appears.</summary>
    public const int ExpiryWarningDays = 30;

    /// <summary>
    /// Maps one verifier verdict to the enabled flag and banner. The caller supplies now, and the
    /// result depends only on the inputs. Only Valid, and Unlicensed under a non-Deny policy,
    /// enable managed features.
    /// </summary>
    public static LicenseGateDecision Evaluate(
        LicenseResult result,
        UnlicensedPolicy unlicensedPolicy,
        DateTimeOffset now)
    {
        switch (result.Status)
        {
            case LicenseStatus.Valid:
                // The gap is inclusive and fractional. An expiry exactly 30.0 days ahead shows the
                // banner, but 30.5 days does not. A Valid result with no expiry never shows a
                // banner.
                bool expiringSoon = result.ExpiresAt is { } expires
                    && (expires - now).TotalDays <= ExpiryWarningDays;
                return new LicenseGateDecision(
                    ManagedFeaturesEnabled: true,
                    Status: result.Status,
                    ExpiresAt: result.ExpiresAt,
                    ShowBanner: expiringSoon,
                    BannerMessage: expiringSoon
                        ? $"Your FenvoRix license expires on {FormatDate(result.ExpiresAt)}. "
                            + "Contact AldaTec to renew before managed features stop."
                        : string.Empty);

            // ExpiresAt is passed through, so the banner can give the date. FormatDate prints
            // "unknown" when it is null.
            case LicenseStatus.Expired:
                return new LicenseGateDecision(
                    ManagedFeaturesEnabled: false,
                    Status: result.Status,
                    ExpiresAt: result.ExpiresAt,
                    ShowBanner: true,
                    BannerMessage: $"Your FenvoRix license expired on {FormatDate(result.ExpiresAt)}. "
                        + "Managed features (device management, streaming, dashboard) are disabled. "
                        + "Contact AldaTec to renew.");

            case LicenseStatus.Invalid:
                return new LicenseGateDecision(
                    ManagedFeaturesEnabled: false,
                    Status: result.Status,
                    ExpiresAt: null,
                    ShowBanner: true,
                    BannerMessage: "Your FenvoRix license could not be verified. "
                        + "Managed features are disabled. Contact AldaTec.");

            // Unlicensed is the only status whose outcome depends on the policy. Deny disables
            // managed features, and every other policy value enables them with a grace banner.
            case LicenseStatus.Unlicensed:
                if (unlicensedPolicy == UnlicensedPolicy.Deny)
                    return new LicenseGateDecision(
                        ManagedFeaturesEnabled: false,
                        Status: result.Status,
                        ExpiresAt: null,
                        ShowBanner: true,
                        BannerMessage: "No FenvoRix license is installed. "
                            + "Managed features are disabled. Contact AldaTec to activate.");
                return new LicenseGateDecision(
                    ManagedFeaturesEnabled: true,
                    Status: result.Status,
                    ExpiresAt: null,
                    ShowBanner: true,
                    BannerMessage: "No FenvoRix license is installed (grace period). "
                        + "Contact AldaTec to activate before this deployment is enforced.");

            // Any status value not handled above lands here, including an undefined enum cast. It
            // is always disabled with a banner.
            default:
                return new LicenseGateDecision(
                    ManagedFeaturesEnabled: false,
                    Status: result.Status,
                    ExpiresAt: null,
                    ShowBanner: true,
                    BannerMessage: "Unknown license state. Managed features are disabled.");
        }
    }

    /// <summary>
    /// Converting to UTC first keeps the printed date from shifting with the offset. For example,
    /// 01:00 at +02:00 prints the previous UTC day. A null date gives "unknown".
    /// </summary>
    private static string FormatDate(DateTimeOffset? d) =>
        d?.ToUniversalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
        ?? "unknown";
}
