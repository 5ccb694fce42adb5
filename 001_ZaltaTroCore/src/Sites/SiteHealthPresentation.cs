namespace ZaltaTro.Core.Sites;

/// <summary>
/// The site-health pill model: the tone to draw, the localization key to show, and whether
/// the online percentage is substituted into that key.
/// </summary>
public readonly record struct SiteHealthPillPlan(
    SiteHealthPillTone Tone,
    string LocaleKey,
    bool ShowOnlinePct);

/// <summary>
/// Pure mapping with no state; the same inputs always yield the same plan.
/// </summary>
public static class SiteHealthPresentation
{
    /// <summary>
    /// The resource key for the measurable pill.
    /// </summary>
    public const string OnlinePctKey = "siteManagementTab.heroHealthPillFormat";

    public const string UnmeasurableNoContactKey = "siteManagementTab.heroUnmeasurableNoContact";
    public const string UnmeasurableNoDevicesKey = "siteManagementTab.heroUnmeasurableNoDevices";
    public const string UnmeasurableGenericKey = "siteManagementTab.heroUnmeasurableGeneric";

    /// <summary>String discriminants for the reason a site's health can't be measured.</summary>
    public const string ReasonNoRecentContact = "no_recent_contact";
    public const string ReasonNoDevicesInScope = "no_devices_in_scope";

    /// <summary>The pill model for the hero-identity pill. Two branches, deliberately: the
    /// NEUTRAL unmeasurable pill chooses its key by <paramref name="unmeasurableReason"/>, NEVER
    /// by any percentage value; the measurable pill chooses its tone by the 80/40 threshold
    /// and needs no reason.</summary>
    public static SiteHealthPillPlan ForHeroPill(bool measurable, string? unmeasurableReason, int onlinePct)
    {
        if (!measurable)
        {
            // A null, unknown or differently cased reason falls through to the generic key rather
            // than failing.
            var localeKey = unmeasurableReason switch
            {
                ReasonNoRecentContact => UnmeasurableNoContactKey,
                ReasonNoDevicesInScope => UnmeasurableNoDevicesKey,
                _ => UnmeasurableGenericKey,
            };
            // ShowOnlinePct stays false here so the view never substitutes onlinePct, which is
            // ignored on this path.
            return new SiteHealthPillPlan(SiteHealthPillTone.Neutral, localeKey, ShowOnlinePct: false);
        }

        SiteHealthPillTone tone;
        // Thresholds are inclusive lower bounds: 80 and above is Success, 40–79 is Warning, below
        // 40 is Danger; e.g. 80 → Success, 79 → Warning, 39 → Danger. Values outside 0–100 are not
        // rejected, so negatives fall to Danger.
        if (onlinePct >= 80)
        {
            tone = SiteHealthPillTone.Success;
        }
        else if (onlinePct >= 40)
        {
            tone = SiteHealthPillTone.Warning;
        }
        else
        {
            tone = SiteHealthPillTone.Danger;
        }

        // Every measurable plan shares one key; only the tone varies with the percentage.
        return new SiteHealthPillPlan(tone, OnlinePctKey, ShowOnlinePct: true);
    }
}
