namespace ZaltaTro.Core.Messaging;

// ── WhatsApp Analytics ───────────────────────────────────────────────────────

/// <summary>Aggregated messaging analytics for a given time period.</summary>
public record WhatsAppAnalytics(
    int PeriodHours,
    WhatsAppAnalyticsSummary Summary,
    IReadOnlyList<WhatsAppIntentBreakdown> IntentDistribution,
    IReadOnlyList<WhatsAppTopSender> TopSenders);

/// <summary>
/// Roll-up over the whole period, kept separate from the per-intent and per-sender lists so those
/// can be empty while totals still hold.
/// </summary>
public record WhatsAppAnalyticsSummary(
    int TotalMessages,
    int UniqueUsers,
    double AvgResponseMs,
    double ErrorRate);

/// <summary>
/// Pct sits beside Count, so a reader can show the share without recomputing it from the summary
/// total.
/// </summary>
public record WhatsAppIntentBreakdown(
    string Intent,
    int Count,
    double Pct);

public record WhatsAppTopSender(
    string Phone,
    int MessageCount,
    string LastSeen);

// ── WhatsApp Exception ───────────────────────────────────────────────────────

/// <summary>Exception for WhatsApp API errors, carrying a status code.</summary>
public class WhatsAppException : Exception
{
    public int StatusCode { get; }

    /// <summary>
    /// The status code is a plain int, so any value the service returns is kept as-is.
    /// </summary>
    public WhatsAppException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}

// ── WhatsApp A/B Testing ─────────────────────────────────────────────────────

/// <summary>A/B test results for WhatsApp message variants.</summary>
public record WhatsAppAbResults(
    int PeriodDays,
    IReadOnlyList<WhatsAppAbVariant> Variants,
    string? WinnerVariant);

/// <summary>
/// IsWinner is stored per variant alongside WinnerVariant on the results, so both can be read
/// without searching the list.
/// </summary>
public record WhatsAppAbVariant(
    string VariantKey,
    string VariantName,
    int MessagesSent,
    double OpenRate,
    double ClickRate,
    bool IsWinner);
