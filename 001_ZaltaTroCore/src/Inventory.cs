namespace ZaltaTro.Core;

using System.Collections.Generic;

/// <summary>
/// Jediný řádek inventáře klientů v praxi
/// (<c>GET /api/v1/claims/clients</c>).
/// <see cref="IsConfirmedWifi"/> je nejsilnější signál „je to WiFi klient",
/// každé jiné zařízení je LAN klient viděný na switchi/ARP, ne nutně WiFi.
/// </summary>
public record ClientInventoryEntry(
    string Mac,
    string? Hostname,
    string? Ip,
    bool IsAldatecVendor,
    string? VendorBrand,
    string? Ssid,
    string? Band,
    int? RssiDbm,
    int? AgeSeconds,
    string? Source)
{
    /// <summary>
    /// <c>source</c> pro každý klientský záznam pocházející z evidence
    /// WiFi-managed zařízení.
    /// </summary>
    public const string WifiSourceName = "wifi_clients_table";

    /// <summary>
    /// Exact ordinal, case-sensitive match, so a null Source or any other spelling or casing counts
    /// as a LAN client, not a confirmed WiFi client.
    /// </summary>
    public bool IsConfirmedWifi => Source == WifiSourceName;
}

/// <summary>Stav jednoho zdroje, ze kterého inventář klientů čerpá.</summary>
public record ClientInventorySource(
    string Name,
    string? State,
    int? Rows,
    int? NewestAgeSeconds);

/// <summary>Celá odpověď inventáře klientů.</summary>
public record ClientInventoryResult(
    IReadOnlyList<ClientInventoryEntry> Clients,
    IReadOnlyList<ClientInventorySource> Sources,
    string? CoverageNote,
    int ScopedDeviceIds,
    string? GeneratedAt);

/// <summary>Zařízení připravené k převzetí podle sériového čísla.</summary>
public record PreClaimEntry(
    string Sn,
    string? Note,
    bool Connected);
