using ZaltaTro.Core.Events;

namespace ZaltaTro.App;

/// <summary>
/// Process-wide UnifiedEventQueryService handle.
/// </summary>
internal static class UnifiedEventServices
{
    /// <summary>Null when no service is set.</summary>
    public static UnifiedEventQueryService? Service { get; set; }
}
