/*
 * Decides whether to show a site picker and which site id to persist, given a remembered id.
 */
namespace ZaltaTro.Core.Sites;

public static class SiteSelectionDecision
{
    public static bool ShouldShowPicker(IReadOnlyList<Site> sites, int? rememberedSiteId)
    {
        if (sites.Count == 1) return false;
        if (rememberedSiteId.HasValue && sites.Any(s => s.Id == rememberedSiteId.Value)) return false;
        return true;
    }

    public static int? SiteIdToPersist(IReadOnlyList<Site> sites, int? rememberedSiteId)
    {
        // A single site with Id 5 and a remembered id of 3 yields 5, while a remembered id of 5
        // yields null.
        if (sites.Count == 1 && sites[0].Id != rememberedSiteId)
        {
            return sites[0].Id;
        }
        return null;
    }
}
