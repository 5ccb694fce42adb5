namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Step forward/back through a recording list's *filtered* indices — the subset the active
/// filter has kept. Returns the next filtered index, or null at either end
/// (clamp, don't wrap).
///
/// <para><paramref name="currentIndex"/> is a position *within the filtered view*, not an
/// original list index — the caller maps positions back through its own filter before resolving
/// the recording.</para>
/// </summary>
public static class EventFilteredRecordingNavigator
{
    public static int? NextIndex(int count, int currentIndex, bool forward)
    {
        // An empty or negative count means there is nothing to step to.
        if (count <= 0) return null;
        int next = forward ? currentIndex + 1 : currentIndex - 1;
        // The ends clamp: stepping past either end returns null instead of wrapping around.
        return next < 0 || next >= count ? null : next;
    }
}
