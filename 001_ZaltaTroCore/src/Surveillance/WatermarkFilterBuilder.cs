using System;
using System.Text;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Builds the ffmpeg <c>-vf</c> drawtext fragment for a burned-in timestamp
/// watermark. Pure and side-effect free so the escaping — the part that
/// breaks silently — is proved without spawning ffmpeg.
/// </summary>
public static class WatermarkFilterBuilder
{
    /// <summary>
    /// Default font file for ffmpeg on Windows. ffmpeg's drawtext needs a
    /// <c>fontfile</c> or a <c>fontconfig</c>-resolvable font and fails
    /// "Could not find a valid font" without one.
    /// </summary>
    public const string DefaultFontFile = @"C:\Windows\Fonts\arial.ttf";

    /// <summary>
    /// The watermark line — camera name plus a wall-clock timestamp. Quotes,
    /// backslashes and line breaks that would break the filter graph become
    /// spaces, and a missing or empty camera name falls back to the timestamp
    /// alone rather than leaving a dangling separator. The ':' characters in the
    /// timestamp are escaped by <see cref="BuildDrawTextArgument"/>.
    /// </summary>
    public static string BuildWatermarkText(string cameraName, DateTime timestamp)
    {
        // In a .NET custom format, ':' is the culture's time separator, so the output can vary by
        // culture.
        var stamp = timestamp.ToString("yyyy-MM-dd HH:mm:ss");
        var sanitized = Sanitize(cameraName);
        // Two spaces separate the camera name from the timestamp.
        return sanitized.Length == 0 ? stamp : $"{sanitized}  {stamp}";
    }

    /// <summary>
    /// The fragment spliced between the input and the output spec, e.g.:
    /// <c>-vf "drawtext=fontfile='C/:/Windows/Fonts/arial.ttf':text='X\:Y':x=w-tw-16:y=h-th-16:fontsize=20:fontcolor=white@0.9:box=1:boxcolor=black@0.45:boxborderw=6"</c>
    ///
    /// drawtext's text is option-escaped here: quotes, backslashes and line
    /// breaks become spaces, and colons are escaped.
    /// </summary>
    public static string BuildDrawTextArgument(string text, string? fontFile = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            throw new ArgumentException("Watermark text must not be empty.", nameof(text));
        }

        // A null, empty or whitespace-only font argument falls back to the default font.
        var resolvedFontFile = EscapeFontPath(string.IsNullOrWhiteSpace(fontFile) ? DefaultFontFile : fontFile);
        // Text from any caller goes through Sanitize here, not only text built by
        // BuildWatermarkText.
        var escapedText = EscapeOptionValue(text);
        var vf = "-vf \"drawtext=fontfile='" + resolvedFontFile + "':text='" + escapedText + "':x=w-tw-16:y=h-th-16:" +
                 "fontsize=20:fontcolor=white@0.9:box=1:boxcolor=black@0.45:boxborderw=6\"";
        return vf;
    }

    /// <summary>
    /// Sanitize returns an empty string for null, empty or whitespace input. Trimming afterwards
    /// means a name made only of replaced characters also comes back empty.
    /// </summary>
    private static string Sanitize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            sb.Append(ch is '\r' or '\n' or '"' or '\'' or '\\' ? ' ' : ch);
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Order matters here. Sanitize turns backslashes into spaces, so sanitizing after the Replace
    /// would wipe out the colon escapes.
    /// </summary>
    private static string EscapeOptionValue(string value) =>
        Sanitize(value).Replace(":", "\\:");

    // A Windows path reaches ffmpeg with forward slashes, which ffmpeg accepts
    // on Windows; quotes and line breaks become spaces and the drive colon is
    // escaped for the filter option.
    private static string EscapeFontPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        // C:\Windows\Fonts\arial.ttf comes out as C\:/Windows/Fonts/arial.ttf. Backslashes are
        // replaced before colons are escaped, so the escape backslash survives.
        var normalised = path.Replace('\\', '/');
        var sb = new StringBuilder(normalised.Length);
        foreach (var ch in normalised)
        {
            sb.Append(ch is '\r' or '\n' or '"' or '\'' ? ' ' : ch);
        }

        return sb.ToString().Trim().Replace(":", "\\:");
    }
}
