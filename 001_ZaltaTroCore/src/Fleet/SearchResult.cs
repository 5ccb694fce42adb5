using System.Text;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Lightweight result from unified search across devices, alerts, audit log, config, and knowledge.
/// </summary>
public record SearchResult(
    string Type,       // "devices", "alerts", "audit", "config", "knowledge"
    int Id,
    string Title,
    string? Subtitle);

/// <summary>
/// Serialises a set of <see cref="SearchResult"/> rows to RFC 4180 CSV
/// for the search results panel's Export button.
/// Dependency-free (BCL only) and IO-free — callers supply the rendered rows
/// and handle writing to disk or delivering via an IO port.
/// </summary>
public static class SearchResultCsvExport
{
    /// <summary>
    /// Returns the RFC 4180 CSV text for <paramref name="results"/>.
    /// Header: <c>type,id,title,subtitle</c>. Every value is quoted when it
    /// contains a comma, double-quote, CR, or LF; embedded quotes are doubled.
    /// Line endings are CRLF. BOM/encoding is the IO side's responsibility —
    /// the string carries no BOM.
    /// </summary>
    public static string ToCsv(IReadOnlyList<SearchResult> results)
    {
        // An empty list still produces the header row.
        ArgumentNullException.ThrowIfNull(results);

        var sb = new StringBuilder();

        // Header
        WriteRow(sb, "type", "id", "title", "subtitle");

        foreach (var r in results)
        {
            // The id is formatted with the invariant culture so that no locale group separator can
            // inject a comma into it.
            WriteRow(sb,
                r.Type,
                r.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                r.Title,
                r.Subtitle ?? "");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Convenience overload that returns the UTF-8 bytes of the CSV
    /// including a leading BOM (0xEF 0xBB 0xBF) so that Excel opens
    /// the file with the correct encoding without requiring the user
    /// to import it manually.
    /// Safe for callers that write the bytes verbatim to disk, as well
    /// as callers that strip the preamble if they set their own encoding.
    /// </summary>
    public static byte[] ToCsvBytes(IReadOnlyList<SearchResult> results)
    {
        // The BOM is added only here; ToCsv stays BOM-free, so the two outputs differ by exactly
        // the three preamble bytes.
        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        var preamble = encoding.GetPreamble();
        var body = encoding.GetBytes(ToCsv(results));
        // The array is sized as preamble plus body so both parts can be copied in without
        // resizing.
        var result = new byte[preamble.Length + body.Length];
        preamble.CopyTo(result, 0);
        body.CopyTo(result, preamble.Length);
        return result;
    }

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

        // Every row ends with CRLF, including the last one.
        sb.Append("\r\n");
    }

    private static string QuoteIfNeeded(string field)
    {
        // Fields without a separator, quote or line break are written as they are. For example,
        // a"b becomes "a""b" once it is quoted.
        if (field.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
        {
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }

        return field;
    }
}
