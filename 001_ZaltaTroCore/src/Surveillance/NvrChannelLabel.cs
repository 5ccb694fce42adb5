using System.Text.RegularExpressions;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// The channel number and label of an NVR's camera in a channel list: the number the backend
/// reports for it, else one named at the end of the camera's name ("Channel 3", "CH3", "D3"),
/// else its 1-based place in the list.
/// </summary>
public static class NvrChannelLabel
{
    private static readonly Regex NumberInName =
        new(@"(?:channel|ch|d)\s*0*(\d{1,3})\s*$", RegexOptions.IgnoreCase);

    public static int NumberFor(int index, string? name, int? reportedChannelNumber)
    {
        if (reportedChannelNumber is > 0)
        {
            return reportedChannelNumber.Value;
        }
        var match = string.IsNullOrWhiteSpace(name) ? null : NumberInName.Match(name.Trim());
        return match is { Success: true } && int.TryParse(match.Groups[1].Value, out var n) && n > 0 ? n : index + 1;
    }

    /// <summary>"CH3 Lobby", or "CH3" for a camera without a name.</summary>
    public static string For(int index, string? name, int? reportedChannelNumber)
    {
        var label = $"CH{NumberFor(index, name, reportedChannelNumber)}";
        return string.IsNullOrWhiteSpace(name) ? label : $"{label} {name.Trim()}";
    }
}
