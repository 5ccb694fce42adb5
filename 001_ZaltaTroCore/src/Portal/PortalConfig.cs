using System.Collections.Generic;

namespace ZaltaTro.Core.Portal;

/// <summary>
/// Config ของหนึ่ง captive-portal page.
/// Immutable — ถือเป็น snapshot ของ portal; edit สร้างใหม่ผ่าน `with`.
/// </summary>
public record PortalConfig(
    int Id,
    string Name,
    string Slug,
    int? SiteId,
    bool Enabled,

    // --- branding ---
    string LogoUrl,
    string BackgroundUrl,
    string BackgroundColor,
    string AccentColor,

    // --- content ---
    string WelcomeTitle,
    string WelcomeText,
    string TermsText,
    string FooterText,

    // --- advanced ---
    string CustomCss,
    string CustomHtml,

    // --- authentication methods ---
    bool AuthSplash,
    bool AuthPassword,
    string AuthPasswordValue,
    bool AuthEmailOtp,
    bool AuthSmsOtp,
    bool AuthGoogle,
    bool AuthVoucher,
    bool AuthLine,
    bool AuthWhatsapp,
    bool AuthAd,

    // --- ad / overlay ---
    string AdUrl,
    int AdDurationSec,
    string AdType,

    // --- MAC-auth caching + redirect ---
    int MacCacheDays,
    int RedirectDelaySec,
    string GoogleClientId,
    string LineChannelId,
    string LineChannelSecret,
    string WhatsappPhoneId,
    string WhatsappToken,

    bool AuthRadius,
    RadiusConfig RadiusConfig,
    int SessionTimeoutMin,
    double? BandwidthLimitMbps,
    int MaxDevicesPerGuest,
    double? DailyDataLimitMb,
    bool RoamingEnabled,
    string RoamingGroup,
    string RedirectUrl,
    IReadOnlyList<string> WalledGarden,
    string TemplateId,
    IReadOnlyList<int> DeviceIds);
