namespace ZaltaTro.Core.Sites;

/// <summary>
/// One discovered device the operator wants to adopt: the discovery MAC (the identity key the
/// adopt path uses to link a row), its IP, and its fingerprinted name.
/// </summary>
public record DiscoveredHostToAdopt(string Mac, string Ip, string Name);

/// <summary>
/// A device inside a discovery Report, as the companion reports it: the discovery MAC (what the
/// panel keys on to link an existing row), its IP, the decoded model code, and the discovery name.
/// </summary>
public record DiscoveryReportDeviceToPush(string Mac, string Ip, string Model, string Hostname);

/// <summary>
/// The outcome of pushing a discovery Report to the panel: whether the panel accepted it, the
/// site the panel attributed the report to, and how many unique devices it carried.
/// </summary>
public record DiscoveryReportPushResult(bool Ok, int SiteId, int DeviceCount);

/// <summary>
/// Result of <see cref="SiteManagementClient.BulkApplyAsync"/>: how many sites were targeted, how
/// many were updated, and the ids of any sites bulk-apply deliberately skipped (sites with a HA
/// auth credential, which the panel guards against being overwritten).
/// </summary>
public record BulkApplyResult(int Total, int Updated, IReadOnlyList<int> Skipped);

/// <summary>
/// A site's binding to a settings-template snapshot and how far that site has drifted from it —
/// the panel reports the device-level fields (firmware, the web-UI credentials, the setup-wizard
/// flag) as each differing per device, and <see cref="Drifted"/> is just "any meaningful diff"
/// presented as one banner. <see cref="Diffs"/> is the structured list for the per-field review
/// without a second round-trip; the web UI's raw-JSON `<details>` is what an unexpected panel
/// shape lands in.
/// </summary>
public record TemplateDrift(bool Bound, bool Drifted, IReadOnlyList<TemplateDriftDiff> Diffs);

/// <summary>One differing field of a drift check.</summary>
public record TemplateDriftDiff(string Field, string TemplateValue, string SiteValue, string Type);

/// <summary>
/// An HTTP-status failure from a <see cref="SiteManagementClient"/> call, so the CLI can map a site
/// consumed by another device (409) to its uninstall guidance instead of a generic error.
/// </summary>
public class SiteManagementException : Exception
{
    /// <summary>
    /// The status code is kept apart from the message so callers can branch on it, such as treating
    /// 409 as a site already consumed by another device, without parsing text.
    /// </summary>
    public SiteManagementException(int statusCode, string message) : base(message)
    {
        // Only the status code is stored here; the message goes to the base Exception, so Message
        // returns it unchanged.
        StatusCode = statusCode;
    }

    /// <summary>
    /// This holds the raw HTTP status as given, with no check on its range, so a caller may pass
    /// any int and it comes back as is.
    /// </summary>
    public int StatusCode { get; }
}
