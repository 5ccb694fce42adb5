using ZaltaTro.Core.Localization;

namespace ZaltaTro.Core.Fleet;

/// <summary>Single device row from the server's device list.</summary>
public partial record FleetDevice(
    int Id,
    string Name,
    string Mac,
    string Ip,
    string Status,
    string Model,
    string DeviceType,
    string? Sn = null,
    string? OwnerEmail = null,
    string? ConnectionMethod = null,
    DateTime? CreatedAt = null,
    string? ApMode = null,
    int? Port = null,
    string? Username = null,
    string? Notes = null,
    string? InstallLocation = null,
    bool Shared = false,
    string? SharePermission = null,
    DateTime? UpdatedAt = null,
    int? SiteId = null,
    string? ProtocolVersion = null,
    string? OfflineReasonFromServer = null,
    string? OfflineReasonDetail = null,
    string? DriverType = null,
    string? CloudPrtId = null,
    string? CloudCltId = null,
    bool HasStoredCredential = false,
    bool IsCrossSubnet = false,
    DateTime? LastSeen = null,
    string? RtspUrl = null,
    int? NvrChannelNumber = null,
    string? ControllerSn = null)
{
    /// <summary>
    ///   Display string for the "Controller" column. Empty/NULL renders as an em-dash.
    /// </summary>
    public string ControllerDisplay =>
        string.IsNullOrWhiteSpace(ControllerSn) ? "—" : ControllerSn!;

    /// <summary>The facts of this row that decide its offline reason.</summary>
    private OfflineReason.Inputs OfflineReasonInputs => new(
        Status,
        Ip,
        HasCloudIdentity: !string.IsNullOrWhiteSpace(CloudPrtId) || !string.IsNullOrWhiteSpace(CloudCltId),
        IsCrossSubnet,
        HasSiteBinding: SiteId is not null,
        DriverType,
        HasStoredCredential);

    /// <summary>Resolved offline reason code, or null.</summary>
    public string? OfflineReasonCode =>
        OfflineReason.ResolveWithServerAnswer(OfflineReasonFromServer, OfflineReasonInputs);

    /// <summary>Short in-app text, e.g. "Offline - no password saved".</summary>
    public string OfflineReasonDisplay => OfflineReasonCode switch
    {
        "NO_ROUTE"      => "Offline - no route",
        "NO_DRIVER"     => "Offline - no driver",
        "NO_CREDENTIAL" => "Offline - no password saved",
        "NOT_RESPONDING"=> "Offline - not responding",
        null            => StatusDisplay,
        _               => "Offline - " + OfflineReasonCode
    };

    /// <summary>
    /// Next-step hint shown under the offline reason. A non-blank server detail always wins over
    /// the locally derived fallback, so the server can override the generic advice per device.
    /// </summary>
    public string OfflineNextStep
    {
        get
        {
            // Whitespace-only detail counts as absent, so a blank server field falls through to
            // the fallback rather than rendering an empty hint.
            if (!string.IsNullOrWhiteSpace(OfflineReasonDetail))
            {
                return OfflineReasonDetail!;
            }

            // Fallback comes from the resolved code plus the same inputs used to resolve it; null
            // is turned into an empty string so bindings never see null.
            var fallback = OfflineReason.NextStepFallback(OfflineReasonCode, OfflineReasonInputs);
            return fallback ?? string.Empty;
        }
    }

    /// <summary>
    ///   Locale key for the offline reason label, or <c>null</c> if this row is showing the raw status.
    /// </summary>
    public string? OfflineReasonLocaleKey => OfflineReason.LabelKey(OfflineReasonCode);

    /// <summary>
    ///   Locale key for the next step, or <c>null</c> when the server sent a detail.
    /// </summary>
    public string? OfflineNextStepLocaleKey
    {
        get
        {
            // Must mirror the check in OfflineNextStep: when the detail text is shown, no locale
            // key is returned, so the UI does not translate over server-sent text.
            if (!string.IsNullOrWhiteSpace(OfflineReasonDetail))
            {
                return null;
            }

            // May still be null when the resolved code has no next-step key, e.g. when
            // OfflineReasonCode is null and the row shows the raw status.
            return OfflineReason.NextStepKey(OfflineReasonCode, OfflineReasonInputs);
        }
    }

    /// <summary>
    ///   Locale key for the raw <c>Status</c>.
    /// </summary>
    public string? StatusLocaleKey => DisplayFormat.StatusLocaleKey(Status);

    /// <summary>Short type for the dashboard "Type" column.</summary>
    public string FriendlyType => DeviceTypeLabel.Friendly(DeviceType);

    /// <summary>Display name for the owner.</summary>
    public string OwnerDisplay => DisplayFormat.OwnerName(OwnerEmail);

    /// <summary>Status label for tables and lists.</summary>
    public string StatusDisplay => DisplayFormat.StatusLabel(Status);

    /// <summary>Creation date for the dashboard "Reg Date" column.</summary>
    public string RegDateDisplay =>
        CreatedAt.HasValue
            ? DeviceOnline.ToLocalForDisplay(CreatedAt!.Value).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : "—";

    /// <summary>Last-seen timestamp for the dashboard "Last Active" column.</summary>
    public string LastSeenDisplay =>
        LastSeen.HasValue
            ? DeviceOnline.ToLocalForDisplay(LastSeen!.Value).ToString("g", System.Globalization.CultureInfo.InvariantCulture)
            : "—";
}
