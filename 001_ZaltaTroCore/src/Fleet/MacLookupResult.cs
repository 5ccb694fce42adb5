namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Answer to "what is this device's MAC, who made it, what models?".
/// </summary>
public record MacLookupResult(
    string Mac, string Oui, string Brand, IReadOnlyList<string> Models,
    string ModelHint, string Supplier, string Source, bool IsAldatec);
