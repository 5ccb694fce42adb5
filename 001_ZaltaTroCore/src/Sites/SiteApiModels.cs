using System.Collections.Generic;

namespace ZaltaTro.Core.Sites
{
    /// <summary>Partial update of a site's details; null fields are left unchanged.</summary>
    public record SiteUpdate(
        string? Name = null,
        string? Description = null,
        string? Address = null,
        string? City = null,
        string? Country = null,
        string? Timezone = null,
        string? ContactName = null,
        string? ContactPhone = null,
        string? ContactEmail = null);

    /// <summary>A single live host found by a site scan.</summary>
    public record SiteScanHost(string Ip, string? Mac, string? Name);

    /// <summary>Result of a site discovery scan.</summary>
    public record SiteScanResult(
        IReadOnlyList<string> SubnetsScanned,
        IReadOnlyList<SiteScanHost> LiveHosts);

    /// <summary>Result of adopting discovered hosts into a site.</summary>
    public record AdoptDiscoveredHostResult(int AdoptedCount, IReadOnlyList<string> SkipReasons);

    /// <summary>Structured adoption outcome for a single host.</summary>
    public record AdoptedDeviceItem(string Mac, string Ip, string? Name, int? DeviceId, int? SiteId);

    /// <summary>Structured skip outcome for a single host.</summary>
    public record SkippedDeviceItem(string Mac, string Reason);

    /// <summary>Result of adopting a batch of discovered hosts.</summary>
    public record AdoptDiscoveredHostBatchResult(int? RequestedSiteId, IReadOnlyList<AdoptedDeviceItem> Adopted, IReadOnlyList<SkippedDeviceItem> Skipped)
    {
        /// <summary>
        /// Derived from the Adopted list rather than stored, so the count can never drift from the
        /// items; for example, three adopted entries and two skipped ones give an AdoptedCount of
        /// 3. Skipped entries are never counted, and an empty Adopted list yields zero. Adopted
        /// must not be null, since reading the count dereferences it.
        /// </summary>
        public int AdoptedCount => Adopted.Count;
    }
}
