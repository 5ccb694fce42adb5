/*
 * Carries everything needed to create a portal configuration as one immutable positional record:
 * branding and texts, which sign-in methods are on, RADIUS settings, optional guest limits,
 * roaming, a walled-garden list and device IDs.
 */
using System.Collections.Generic;

namespace ZaltaTro.Core.Portal;

/// <summary>
/// Record equality compares each value, but the two lists are compared by reference, so equal
/// contents in different list instances still make two records unequal.
/// </summary>
public record PortalConfigCreate(
    string Name, string Slug, int? SiteId, bool Enabled,
    string LogoUrl, string BackgroundUrl, string BackgroundColor, string AccentColor,
    string WelcomeTitle, string WelcomeText, string TermsText, string FooterText,
    bool AuthSplash, bool AuthPassword, string AuthPasswordValue,
    bool AuthEmailOtp, bool AuthSmsOtp, bool AuthGoogle, bool AuthVoucher,
    bool AuthLine, bool AuthWhatsapp, bool AuthAd, bool AuthRadius,
    RadiusConfig RadiusConfig,
    int? SessionTimeoutMin, double? BandwidthLimitMbps,
    int? MaxDevicesPerGuest, double? DailyDataLimitMb,
    bool RoamingEnabled, string RoamingGroup, string RedirectUrl,
    IReadOnlyList<string> WalledGarden,
    IReadOnlyList<int> DeviceIds);
