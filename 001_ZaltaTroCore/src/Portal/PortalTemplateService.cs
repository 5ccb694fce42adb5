/*
 * Defines a positional record that bundles the text, colour, authentication flags and optional
 * limits for a new portal template, plus an exception that carries an integer status code
 * alongside its message.
 */
using System;
using System.Net.Http;
using System.Text.Json;

namespace ZaltaTro.Core.Portal;

/// <summary>
/// Only the four trailing limits are nullable, so each can be left unset.
/// </summary>
public record PortalTemplateCreate(
    string Name, string Description, string Icon,
    string BgColor, string FgColor, string AccentColor,
    string WelcomeTitle, string WelcomeText,
    string LogoUrl, string BackgroundUrl,
    string FooterText, string TermsText,
    string CustomCss, string CustomHtml,
    bool AuthSplash, bool AuthPassword, bool AuthEmailOtp, bool AuthSmsOtp,
    bool AuthGoogle, bool AuthWhatsapp, bool AuthAd, bool AuthVoucher,
    int? SessionTimeoutMin, double? BandwidthLimitMbps,
    int? MaxDevicesPerGuest, double? DailyDataLimitMb
);

public class PortalTemplateException : Exception
{
    public int StatusCode { get; }
    /// <summary>
    /// The message goes to the base Exception, and StatusCode, having only a getter, is fixed once
    /// constructed.
    /// </summary>
    public PortalTemplateException(int statusCode, string message) : base(message) => StatusCode = statusCode;
}
