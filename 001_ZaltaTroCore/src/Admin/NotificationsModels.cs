namespace ZaltaTro.Core.Admin;

/// <summary>Aggregate notification counters.</summary>
public record NotificationStats(
    int ActiveSubscriptions,
    int TotalSent,
    int TotalFailed,
    IReadOnlyDictionary<string, int> ByChannel);

/// <summary>A push or WhatsApp subscription row.</summary>
public record NotificationSubscription(
    int Id,
    string UserId,
    string Channel,
    string Target,
    string SeverityFilter,
    IReadOnlyList<int> DeviceFilter,
    bool Enabled,
    string CreatedAt)
{
    /// <summary>Target as the admin ledger displays it: masked, matching <see cref="NotificationHistoryEntry.TargetDisplay"/>.</summary>
    public string TargetDisplay => NotificationTargetMask.ForDisplay(Channel, Target);
}

/// <summary>Request body for creating a notification subscription.</summary>
public record NotificationSubscriptionRequest(
    string Channel,
    string Target,
    string SeverityFilter = "all",
    IReadOnlyList<int>? DeviceFilter = null);

/// <summary>A delivered notification row.</summary>
public record NotificationHistoryEntry(
    int Id,
    string Channel,
    string Target,
    string Subject,
    string Status,
    string CreatedAt)
{
    /// <summary>Target as the admin ledger displays it: a WhatsApp number is masked by
    /// <see cref="NotificationTargetMask"/>, any other target is returned unchanged.</summary>
    public string TargetDisplay => NotificationTargetMask.ForDisplay(Channel, Target);
}

/// <summary>
/// Masks a notification target for display: a WhatsApp number keeps its first six
/// characters followed by `***` (`+15551***` for `+15551234567`), a number of six
/// characters or fewer becomes `***`; any other channel's target is returned unchanged.
/// </summary>
public static class NotificationTargetMask
{
    public static string ForDisplay(string? channel, string? target)
    {
        // A null target comes back as an empty string and an empty target comes back unchanged, so
        // a caller never gets null back.
        if (string.IsNullOrEmpty(target))
        {
            return target ?? string.Empty;
        }
        // The channel is trimmed and compared ignoring case, so " WhatsApp " is masked too. A null
        // or unrecognised channel leaves the target unchanged.
        if (!string.Equals(channel?.Trim(), "whatsapp", StringComparison.OrdinalIgnoreCase))
        {
            return target;
        }
        // Six characters or fewer gives "***" rather than the whole number, so a short number is
        // never shown in full. A longer one keeps its first six characters, e.g. "+15551234567"
        // becomes "+15551***".
        return target.Length <= 6 ? "***" : target[..6] + "***";
    }
}

/// <summary>Thrown when an admin notifications call returns a non-success status.
/// Carries the status so a caller can tell failures apart.</summary>
public class NotificationsException : Exception
{
    /// <summary>
    /// The HTTP status is kept apart from the message so a caller can branch on the code without
    /// parsing text.
    /// </summary>
    public NotificationsException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
