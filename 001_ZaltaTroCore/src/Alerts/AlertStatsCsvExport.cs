using System.Globalization;
using System.Text;

namespace ZaltaTro.Core.Alerts;

/// <summary>
/// Pure report-to-CSV serialization for the alert stats panel's Export CSV action.
/// Standard RFC 4180 quoting (fields containing a comma, double quote, or newline are
/// double-quote wrapped with embedded quotes doubled; CRLF line terminators);
/// <see cref="ToCsvBytes"/> yields UTF-8 with a leading BOM for Excel.
/// </summary>
public static class AlertStatsCsvExport
{
    /// <summary>
    /// Serializes <paramref name="report"/> as CSV sections separated by blank lines: window
    /// summary, time buckets, severities, devices, sites and SLA figures.
    /// </summary>
    public static string ToCsv(AlertStatsReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        var sb = new StringBuilder();

        // Every row of the first section uses this three-column header; later sections write their
        // own header rows.
        WriteRow(sb, "section", "key", "value");

        WriteRow(sb, "window", "total_alerts", report.TotalAlerts.ToString(
            CultureInfo.InvariantCulture));
        WriteRow(sb, "window", "alerts_with_unknown_timestamp",
            report.AlertsWithUnknownTimestamp.ToString(CultureInfo.InvariantCulture));
        WriteRow(sb, "window", "window_start_utc", FormatInstant(report.WindowStartUtc));
        WriteRow(sb, "window", "window_end_utc", FormatInstant(report.WindowEndUtc));
        WriteRow(sb, "window", "possibly_truncated", report.PossiblyTruncated ? "true" : "false");
        // Written with the enum's default ToString, so the CSV carries the member name.
        WriteRow(sb, "window", "bucket_granularity", report.Granularity.ToString());

        // A bare CRLF makes the blank line that separates sections.
        sb.Append("\r\n");

        WriteRow(sb, "bucket_start_utc", "total", "critical", "high", "warning", "other");
        // Buckets come out in the report's own order; nothing is sorted here.
        foreach (var bucket in report.Buckets)
        {
            WriteRow(sb,
                FormatInstant(bucket.BucketStartUtc),
                bucket.Total.ToString(CultureInfo.InvariantCulture),
                bucket.Critical.ToString(CultureInfo.InvariantCulture),
                bucket.High.ToString(CultureInfo.InvariantCulture),
                bucket.Warning.ToString(CultureInfo.InvariantCulture),
                bucket.Other.ToString(CultureInfo.InvariantCulture));
        }

        sb.Append("\r\n");

        WriteRow(sb, "severity", "count");
        foreach (var severity in report.BySeverity)
        {
            // Severity and group keys come from data and may contain commas or quotes; WriteRow
            // quotes them as needed.
            WriteRow(sb, severity.Severity, severity.Count.ToString(CultureInfo.InvariantCulture));
        }

        sb.Append("\r\n");

        WriteRow(sb, "device", "count");
        foreach (var device in report.ByDevice)
        {
            WriteRow(sb, device.GroupKey, device.Count.ToString(CultureInfo.InvariantCulture));
        }

        sb.Append("\r\n");

        WriteRow(sb, "site", "count");
        foreach (var site in report.BySite)
        {
            WriteRow(sb, site.GroupKey, site.Count.ToString(CultureInfo.InvariantCulture));
        }

        sb.Append("\r\n");

        WriteRow(sb, "sla", "key", "value");
        WriteRow(sb, "sla", "resolved_evaluated",
            report.Sla.ResolvedEvaluated.ToString(CultureInfo.InvariantCulture));
        WriteRow(sb, "sla", "resolved_breached",
            report.Sla.ResolvedBreached.ToString(CultureInfo.InvariantCulture));
        // Formatted with the invariant culture so a decimal value always uses '.', which a
        // comma-separated file could not hold unquoted otherwise.
        WriteRow(sb, "sla", "resolved_breach_rate_percent",
            report.Sla.ResolvedBreachRatePercent.ToString(CultureInfo.InvariantCulture));
        WriteRow(sb, "sla", "open_evaluated",
            report.Sla.OpenEvaluated.ToString(CultureInfo.InvariantCulture));
        WriteRow(sb, "sla", "open_overdue",
            report.Sla.OpenOverdue.ToString(CultureInfo.InvariantCulture));
        WriteRow(sb, "sla", "unknown_timestamp",
            report.Sla.UnknownTimestamp.ToString(CultureInfo.InvariantCulture));

        return sb.ToString();
    }

    /// <summary>The CSV bytes (UTF-8 with BOM) for <see cref="ToCsv"/>.</summary>
    public static byte[] ToCsvBytes(AlertStatsReport report)
    {
        // GetBytes never emits the BOM itself, so the preamble is copied in front by hand.
        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        var preamble = encoding.GetPreamble();
        var csvBytes = encoding.GetBytes(ToCsv(report));
        var result = new byte[preamble.Length + csvBytes.Length];
        preamble.CopyTo(result, 0);
        csvBytes.CopyTo(result, preamble.Length);
        return result;
    }

    /// <summary>
    /// A missing instant becomes an empty field; present values are shifted to UTC and written with
    /// a literal Z.
    /// </summary>
    private static string FormatInstant(DateTimeOffset? instant) =>
        instant?.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Each row ends in CRLF, including the last one in the file.
    /// </summary>
    private static void WriteRow(StringBuilder sb, params string[] fields)
    {
        for (var i = 0; i < fields.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }
            sb.Append(QuoteIfNeeded(fields[i]));
        }
        sb.Append("\r\n");
    }

    /// <summary>
    /// RFC 4180: a field containing a comma, double quote, CR, or LF is enclosed in
    /// double quotes, with any embedded double quote doubled.
    /// </summary>
    private static string QuoteIfNeeded(string field) =>
        field.IndexOfAny([',', '"', '\n', '\r']) >= 0
            ? "\"" + field.Replace("\"", "\"\"") + "\""
            : field;
}
