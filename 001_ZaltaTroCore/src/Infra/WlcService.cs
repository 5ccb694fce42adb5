/*
 * Positional records for a WLC: Wlc describes one with its latest metrics, WlcCreate is input for
 * adding one, and WlcPollResult holds one poll's metrics. As records, all three compare by value.
 */
namespace ZaltaTro.Core.Infra;

/// <summary>
/// Domain records for WLC inventory management.
/// </summary>
public record Wlc(
    int Id,
    string Name,
    string Ip,
    string Vendor,
    string? SiteName,
    int? SiteId,
    int? ManagedApCount,
    int? OnlineApCount,
    int? ClientCount,
    int? RogueApCount,
    double? RfUtil2g,
    double? RfUtil5g,
    bool IsOnline,
    string LastPolled);

/// <summary>
/// Unlike Wlc, this carries a username, password and API token. SiteId may be null.
/// </summary>
public record WlcCreate(
    string Name,
    string Ip,
    string Vendor,
    string Username,
    string Password,
    string ApiToken,
    int? SiteId);

/// <summary>
/// Holds Wlc's metric fields and online flag, keyed by WlcId, but has no name, address or poll
/// time.
/// </summary>
public record WlcPollResult(
    int WlcId,
    int? ManagedApCount,
    int? OnlineApCount,
    int? ClientCount,
    int? RogueApCount,
    double? RfUtil2g,
    double? RfUtil5g,
    bool IsOnline);
