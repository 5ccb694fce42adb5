using System.Net.Http;
using System.Text.Json;
using ZaltaTro.Core;

namespace ZaltaTro.Core.Updates;

public record UpdateInfo(
    bool UpdateAvailable,
    string? LatestVersion,
    string? DownloadUrl,
    bool Urgent = false,
    string? UrgentMessage = null,
    IReadOnlyList<ReleaseNoteEntry>? PendingReleaseNotes = null)
{
    /// <summary>
    /// Replaces a null argument with an empty list, so consumers never see null
    /// PendingReleaseNotes.
    /// </summary>
    public IReadOnlyList<ReleaseNoteEntry> PendingReleaseNotes { get; init; } = PendingReleaseNotes ?? Array.Empty<ReleaseNoteEntry>();
}

public class UpdateChecker
{
    private readonly FenvoRixApiClient _api;
    private readonly Action<string>? _log;

    public UpdateChecker(FenvoRixApiClient api, Action<string>? log = null)
    {
        _api = api;
        _log = log;
    }

    public async Task<UpdateInfo> CheckAsync(string currentVersion, CancellationToken cancellationToken = default)
    {
        var response = await _api.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/static/companion/companion-latest.json"), cancellationToken);
        // Non-success HTTP statuses throw here rather than becoming NoUpdate; only a malformed
        // body is downgraded.
        response.EnsureSuccessStatusCode();
        // The cancellation token is not passed to the body read.
        var manifestJson = await response.Content.ReadAsStringAsync();

        // Malformed manifest -> treat as no update.
        JsonElement root;
        try
        {
            // The JsonDocument is never disposed; root stays readable through the rest of this
            // method.
            root = JsonDocument.Parse(manifestJson).RootElement;
        }
        catch (JsonException ex)
        {
            _log?.Invoke($"[UpdateChecker] manifest body is not valid JSON -- treating as no update ({ex.Message}).");
            return NoUpdate();
        }

        // Both version and url must be JSON strings, or the whole manifest counts as no update,
        // notes included.
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("version", out var versionProp) || versionProp.ValueKind != JsonValueKind.String
            || !root.TryGetProperty("url", out var urlProp) || urlProp.ValueKind != JsonValueKind.String)
        {
            _log?.Invoke("[UpdateChecker] manifest missing required string 'version'/'url' -- treating as no update.");
            return NoUpdate();
        }

        var latestVersion = versionProp.GetString()!;
        var url = urlProp.GetString()!;

        // An update is available only when the published version is strictly newer than the
        // installed one.
        var updateAvailable =
            System.Version.TryParse(NormalizeForParsing(currentVersion), out var currentParsed) &&
            System.Version.TryParse(NormalizeForParsing(latestVersion), out var latestParsed) &&
            PadMissingComponents(latestParsed) > PadMissingComponents(currentParsed);

        // GetBoolean throws if "urgent" is present but not true or false.
        var urgent = root.TryGetProperty("urgent", out var urgentProp) && urgentProp.GetBoolean();
        var urgentMessage = root.TryGetProperty("urgent_message", out var msgProp) && msgProp.ValueKind != JsonValueKind.Null
            ? msgProp.GetString()
            : null;

        // An unparseable installed version passes null, which turns off trimming, so every listed
        // release is returned.
        var pendingNotes = ParsePendingReleaseNotes(
            root,
            current: System.Version.TryParse(NormalizeForParsing(currentVersion), out var cur) ? cur : null,
            latestVersion,
            url);

        return new UpdateInfo(
            UpdateAvailable: updateAvailable,
            LatestVersion: latestVersion,
            DownloadUrl: updateAvailable ? url : null,
            Urgent: urgent,
            UrgentMessage: urgentMessage,
            PendingReleaseNotes: pendingNotes);
    }

    private static UpdateInfo NoUpdate() =>
        new(UpdateAvailable: false, LatestVersion: null, DownloadUrl: null);

    /// <summary>
    /// Reads the pending release notes from the manifest in either shape:
    /// - <c>releases</c>: one entry per version, each with its own notes and tickets;
    /// - legacy scalar: one top-level <c>notes</c> field covering the latest version, wrapped as a
    ///   single entry so consumers parse ONE shape.
    /// Versions not newer than the installed one are trimmed; the rest are returned oldest first.
    /// </summary>
    /// <param name="current">The installed version. Null = unknown, nothing is trimmed.</param>
    private static List<ReleaseNoteEntry>? ParsePendingReleaseNotes(
        JsonElement doc, System.Version? current, string latestVersion, string url)
    {
        var collected = new List<(System.Version Version, ReleaseNoteEntry Entry)>();

        if (doc.TryGetProperty("releases", out var releases) && releases.ValueKind == JsonValueKind.Array)
        {
            foreach (var release in releases.EnumerateArray())
            {
                if (!release.TryGetProperty("version", out var v))
                {
                    continue;
                }
                var entryVersion = v.GetString();
                // Entries with a missing or unparseable version are skipped silently; GetString
                // throws if version is a non-string, non-null value.
                if (entryVersion == null || !System.Version.TryParse(NormalizeForParsing(entryVersion), out var parsedVersion))
                {
                    continue;
                }
                var notes = release.TryGetProperty("notes", out var n) && n.ValueKind != JsonValueKind.Null
                    ? n.GetString()
                    : null;
                var tickets = new List<string>();
                if (release.TryGetProperty("tickets", out var t) && t.ValueKind == JsonValueKind.Array)
                {
                    foreach (var ticket in t.EnumerateArray())
                    {
                        // GetString throws on a non-string, non-null ticket; null tickets are
                        // dropped.
                        if (ticket.GetString() is { } ticketId)
                        {
                            tickets.Add(ticketId);
                        }
                    }
                }
                collected.Add((parsedVersion, new ReleaseNoteEntry(entryVersion, notes, tickets)));
            }
        }
        else
        {
            // Legacy scalar wrap: the top-level notes cover latest_version.
            var notes = doc.TryGetProperty("notes", out var n) && n.ValueKind != JsonValueKind.Null
                ? n.GetString()
                : null;
            if (System.Version.TryParse(NormalizeForParsing(latestVersion), out var parsedLatest))
            {
                // The legacy wrap is skipped when latestVersion does not parse, giving an empty
                // list.
                collected.Add((parsedLatest, new ReleaseNoteEntry(latestVersion, notes, Array.Empty<string>())));
            }
        }

        // The sort is on the raw parsed Version, not the padded one, so "2.20" sorts before
        // "2.20.0".
        return collected
            .Where(e => current == null || PadMissingComponents(e.Version) > PadMissingComponents(current))
            .OrderBy(e => e.Version)
            .Select(e => e.Entry)
            .ToList();
    }

    /// <summary>
    /// Strips a prerelease suffix (everything from the first '-') before version comparison, so
    /// <c>2.19.4-post-release-190-ga26c440b95</c> still parses and compares as 2.19.4.
    /// </summary>
    internal static string NormalizeForParsing(string version)
    {
        var dashIndex = version.IndexOf('-');
        // "2.19.4-rc1" becomes "2.19.4"; a leading '-' leaves an empty string, which fails to
        // parse.
        return dashIndex < 0 ? version : version[..dashIndex];
    }

    /// <summary>
    /// <see cref="System.Version"/> treats -1 as "not set" in Build and Revision,
    /// so "2.19.4" parses with Build=-1, Revision=-1 while "2.19.4.0" parses with 0/0.
    /// Without normalization, a 2.19.4-built install compared against a 2.19.4 manifest
    /// would report "update available" forever — the trailing dot-zero of the manifest
    /// would sort HIGHER than the build's missing components. Normalize absent to 0.
    /// </summary>
    internal static System.Version PadMissingComponents(System.Version v)
        => v.Build < 0 || v.Revision < 0
            ? new System.Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : v;
}
