/*
 * Groups electronic maps by site and orders each group's floors. Maps with a null, empty or
 * whitespace site id share one empty-key group placed after every named site. Named sites sort
 * case-insensitively, while floors sort by floor index, then creation time.
 */
namespace ZaltaTro.Core.ElectronicMap;

/// One site's floors; Floors are already ordered by floor index, then by creation time.
public record ElectronicMapSiteGroup(string SiteId, IReadOnlyList<ElectronicMap> Floors);

public static class ElectronicMapFloorNavigation
{
    public static IReadOnlyList<ElectronicMapSiteGroup> GroupAndSort(IReadOnlyList<ElectronicMap> maps) =>
        maps.GroupBy(m => NormalizeSiteId(m.SiteId))
            .OrderBy(g => g.Key.Length == 0 ? 1 : 0)
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ElectronicMapSiteGroup(g.Key,
                g.OrderBy(m => m.FloorIndex).ThenBy(m => m.CreatedAt).ToList()))
            .ToList();

    private static string NormalizeSiteId(string? siteId) =>
        string.IsNullOrWhiteSpace(siteId) ? string.Empty : siteId;
}

public record ElectronicMap(int Id, string Name, string ImagePath, DateTime CreatedAt,
    string? SiteId = null, int FloorIndex = 0);
