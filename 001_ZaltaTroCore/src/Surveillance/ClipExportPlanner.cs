using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Pure, deterministic planner: maps a clip window of absolute UTC times onto the NVR recording
/// rows that overlap it, splitting at file boundaries. Never mutates its inputs or sends any
/// command to a device.
/// </summary>
public static class ClipExportPlanner
{
    /// <summary>
    /// Returns the parts in file-begin order. Uncovered time is the range length minus the union of
    /// the parts. Example: files covering 10:00–10:05 and 10:03–10:10 against a 10:00–10:15 range
    /// give covered 10 minutes and a 5-minute gap.
    /// </summary>
    public static ClipExportPlan Plan(
        IReadOnlyList<NvrRecordingFile> files,
        DateTime rangeBegin,
        DateTime rangeEnd)
    {
        // An empty or inverted window is rejected here, so the gap figure can never come from a
        // non-positive range.
        if (rangeEnd <= rangeBegin)
        {
            throw new ArgumentException("rangeEnd must be strictly after rangeBegin.", nameof(rangeEnd));
        }

        var parts = new List<ClipExportPart>();

        // The coverage walk below needs the parts in begin order. Sorting the files here is what
        // gives that, because each part begins at or after its own file's begin.
        foreach (var file in files.OrderBy(x => x.Begin))
        {
            // Zero-length and inverted recording rows can yield no part, so they are dropped
            // before clamping.
            if (file.End <= file.Begin)
            {
                continue;
            }

            // Clamps the file to the window. The part is the intersection of the two spans.
            var clipBegin = file.Begin > rangeBegin ? file.Begin : rangeBegin;
            var clipEnd = file.End < rangeEnd ? file.End : rangeEnd;

            // A file that only touches the window at an edge, or lies outside it, gives an empty
            // intersection and is skipped.
            if (clipEnd <= clipBegin)
            {
                continue;
            }

            // Seek position inside the recording file. It is zero whenever the file starts inside
            // the window.
            var offset = clipBegin - file.Begin;
            parts.Add(new ClipExportPart(file, clipBegin, clipEnd, offset));
        }

        // Union coverage of the parts, walking them in begin order; overlaps count once.
        var covered = TimeSpan.Zero;
        // Starting at rangeBegin means no covered time can be counted before the window.
        var coveredUntil = rangeBegin;

        foreach (var part in parts)
        {
            // A part that starts before coveredUntil overlaps time already counted, so only its
            // tail past coveredUntil is added.
            var begin = part.ClipBegin > coveredUntil ? part.ClipBegin : coveredUntil;

            if (part.ClipEnd > begin)
            {
                covered += part.ClipEnd - begin;
                // Only a part that extends coverage moves the mark forward. A part nested inside
                // earlier coverage leaves it unchanged.
                coveredUntil = part.ClipEnd;
            }
        }

        return new ClipExportPlan(rangeBegin, rangeEnd, parts, covered, rangeEnd - rangeBegin - covered);
    }

    /// <summary>
    /// Builds a manifest CSV mapping each part index (0-based) to its <c>url[index]</c>.
    /// <paramref name="urls"/> must align one-to-one with <c>plan.Parts</c> by position
    /// (<c>urls[i] ↔ plan.Parts[i]</c>). Columns:
    /// <c>channel,file,clip_begin_utc,clip_end_utc,offset_seconds,duration_seconds,url</c>.
    /// ISO times are written as UTC with a trailing <c>Z</c> and no fractional seconds. CSV fields
    /// are double-quoted when they contain a comma, quote, or newline. Rows end
    /// with <c>\r\n</c>.
    /// </summary>
    public static string BuildManifest(
        ClipExportPlan plan,
        string channelLabel,
        IReadOnlyList<string> urls,
        string? annotation = null)
    {
        // Rows pair parts with URLs by index, so a length mismatch would shift every URL onto the
        // wrong part.
        if (urls.Count != plan.Parts.Count)
        {
            throw new ArgumentException(
                "urls must align one-to-one with plan.Parts.",
                nameof(urls));
        }

        var sb = new StringBuilder();

        var note = ExportAnnotation.Normalize(annotation);
        if (note is not null)
        {
            // Optional annotation written as a plain record ahead of the header row.
            sb.Append("note,").Append(Csv(note)).Append("\r\n");
        }

        sb.Append("channel,file,clip_begin_utc,clip_end_utc,offset_seconds,duration_seconds,url\r\n");

        for (var i = 0; i < plan.Parts.Count; i++)
        {
            var part = plan.Parts[i];
            var url = urls[i];

            sb.Append(Csv(channelLabel)).Append(',')
              .Append(Csv(part.File.FileName ?? "")).Append(',')
              .Append(Iso(part.ClipBegin)).Append(',')
              .Append(Iso(part.ClipEnd)).Append(',')
              .Append(part.Offset.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
              .Append(part.Duration.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture)).Append(',')
              .Append(Csv(url ?? "")).Append("\r\n");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Suggests a default filename for a manifest export:
    /// <c>{sanitized-channel-name}_{begin:yyyyMMdd-HHmmss}_{end:yyyyMMdd-HHmmss}.{extension}</c>.
    /// Characters invalid in a filename, or whitespace, are replaced with <c>_</c>; an empty
    /// label falls back to <c>channel</c>. <paramref name="extension"/> defaults to <c>csv</c>.
    /// </summary>
    public static string SuggestFileName(
        string channelLabel,
        DateTime rangeBegin,
        DateTime rangeEnd,
        string extension = "csv")
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(channelLabel
            .Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c)
            .ToArray())
            .Trim('_');

        if (safe.Length == 0)
        {
            safe = "channel";
        }

        // The timestamps are formatted as given, with no conversion to UTC.
        return $"{safe}_{rangeBegin:yyyyMMdd-HHmmss}_{rangeEnd:yyyyMMdd-HHmmss}.{extension}";
    }

    // ISO-8601 UTC with trailing Z, no fractional seconds.
    private static string Iso(DateTime utc)
    {
        return DateTime.SpecifyKind(utc, DateTimeKind.Utc)
            .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    // CSV-escape: wrap in double quotes and double any interior quotes when the field contains
    // a comma, a double quote, or a newline.
    private static string Csv(string s)
    {
        // Carriage return is checked as well as line feed, because rows end with \r\n and a bare
        // \r would still split a record.
        if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
        {
            return s;
        }

        // Quotes are doubled before wrapping, so an embedded quote stays inside the field.
        return '"' + s.Replace("\"", "\"\"") + '"';
    }
}
