/*
 * Holds one portal template as an immutable value: display texts, colors, images, custom CSS and
 * HTML, a flag per sign-in method, and per-guest session, bandwidth, device and data limits.
 */
namespace ZaltaTro.Core.Portal;

/// <summary>
/// Being a positional record, two templates are equal when every field matches. A with-expression
/// copies one with changed fields. Only the daily data limit and owner id may hold null.
/// </summary>
public record PortalTemplate(
    int Id,
    string Name,
    string Description,
    string Icon,
    string BgColor,
    string FgColor,
    string AccentColor,
    string WelcomeTitle,
    string WelcomeText,
    string LogoUrl,
    string BackgroundUrl,
    string FooterText,
    string TermsText,
    string CustomCss,
    string CustomHtml,
    bool AuthSplash,
    bool AuthPassword,
    bool AuthEmailOtp,
    bool AuthSmsOtp,
    bool AuthGoogle,
    bool AuthWhatsapp,
    bool AuthAd,
    bool AuthVoucher,
    int SessionTimeoutMin,
    double BandwidthLimitMbps,
    int MaxDevicesPerGuest,
    double? DailyDataLimitMb,
    int? OwnerId);
