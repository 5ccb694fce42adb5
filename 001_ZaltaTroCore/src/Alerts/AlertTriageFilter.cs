namespace ZaltaTro.Core.Alerts;

/// <summary>
/// Triage filter over the locally-loaded alerts. Owner matching is case-insensitive and
/// client-side only: filtering only ever hides rows from display.
/// </summary>
/// <param name="OwnerText">Owner substring; blank = any owner state.</param>
/// <param name="UnassignedOnly">Keep only unowned alerts (takes precedence over
/// <paramref name="OwnerText"/>).</param>
/// <param name="Priority">Triage priority (Low/Normal/High/Urgent); null = any.</param>
/// <param name="SlaState">Computed SLA state; null = any.</param>
public record AlertTriageFilter(
    string? OwnerText = null,
    bool UnassignedOnly = false,
    string? Priority = null,
    AlertSlaState? SlaState = null)
{
    /// <summary>The no-filter value: every alert matches.</summary>
    public static AlertTriageFilter Empty { get; } = new();

    /// <summary>True when this alert passes the filter.</summary>
    public bool Matches(AlertInboxItem item)
    {
        // A null alert is a caller error rather than a non-match.
        ArgumentNullException.ThrowIfNull(item);

        var hasOwner = !string.IsNullOrWhiteSpace(item.TriageOwner);
        // UnassignedOnly overrides OwnerText completely; the owner text is ignored while it is
        // set.
        if (UnassignedOnly)
        {
            if (hasOwner)
            {
                return false;
            }
        }
        else if (!string.IsNullOrWhiteSpace(OwnerText)
            && (!hasOwner || item.TriageOwner!.IndexOf(
                OwnerText.Trim(), StringComparison.OrdinalIgnoreCase) < 0))
        {
            return false;
        }

        // The filter value is normalized before comparing, while the item's priority is compared
        // as stored, so the item must already hold the normalized form.
        if (!string.IsNullOrWhiteSpace(Priority)
            && item.TriagePriority != AlertTriagePriority.Normalize(Priority))
        {
            return false;
        }

        // A null SlaState matches every alert.
        return SlaState is not { } s || item.SlaState == s;
    }
}
