namespace ZaltaTro.Core.Infra;

/// <summary>
/// Display-formatting rules for infra-board aggregate metric rows. Separate from
/// <see cref="InfraDevice"/> itself (which only exposes raw nullable columns) so
/// the rendering logic stays a pure function.
/// </summary>
public static class InfraAggregate
{
    /// <summary>
    /// The single absence sentinel every aggregate row uses when no member
    /// contributed a value.
    /// </summary>
    public const string Absent = "--";

    /// <summary>
    /// Sums the present (non-null) members. Returns <see cref="Absent"/> when every
    /// member is <c>null</c>, otherwise <c>sum.ToString(format)</c>.
    /// </summary>
    public static string Sum(IEnumerable<double?> values, string format = "F1")
        => Render(values, enumerable => enumerable.Sum(), format);

    /// <summary>
    /// Averages only the present members, so nulls do not drag the mean down: {2, null, 4} gives
    /// "3.0", not 2.0.
    /// </summary>
    public static string Average(IEnumerable<double?> values, string format = "F1")
        => Render(values, enumerable => enumerable.Average(), format);

    /// <summary>
    /// Nulls are dropped before reducing, so an all-null input yields the sentinel instead of the
    /// null that Max over double? would return.
    /// </summary>
    public static string Max(IEnumerable<double?> values, string format = "F1")
        => Render(values, enumerable => enumerable.Max(), format);

    public static string Min(IEnumerable<double?> values, string format = "F1")
        => Render(values, enumerable => enumerable.Min(), format);

    /// <summary>
    /// Sum of the present numerators over the sum of the present denominators, e.g.
    /// <c>"3/4"</c>. Each operand is formatted and joined independently: when the
    /// numerator group is empty but the denominator has members, the result is
    /// <c>"--/N"</c>. Never returns <see cref="Absent"/> (a bare sentinel) unless
    /// both groups are empty.
    /// </summary>
    public static string Ratio(
        IEnumerable<double?> numerators,
        IEnumerable<double?> denominators,
        string format = "F0")
    {
        // Both groups are materialised once so the emptiness checks and the sums do not enumerate
        // a caller's lazy sequence twice.
        var presentNumerators = numerators.Where(v => v.HasValue).Select(v => v!.Value).ToArray();
        var presentDenominators = denominators.Where(v => v.HasValue).Select(v => v!.Value).ToArray();

        if (presentNumerators.Length == 0 && presentDenominators.Length == 0)
        {
            return Absent;
        }

        // Each side falls back to the sentinel on its own: numerators {null} over denominators {4}
        // renders "--/4", never a division.
        string numeratorText = presentNumerators.Length == 0
            ? Absent
            : presentNumerators.Sum().ToString(format);
        string denominatorText = presentDenominators.Length == 0
            ? Absent
            : presentDenominators.Sum().ToString(format);

        return $"{numeratorText}/{denominatorText}";
    }

    /// <summary>
    /// Shared by Sum, Average, Max and Min; the reducer only ever sees a non-empty array, so
    /// Average and Max/Min cannot throw on an empty sequence.
    /// </summary>
    private static string Render(IEnumerable<double?> values, Func<IEnumerable<double>, double> reduce, string format)
    {
        var present = values.Where(v => v.HasValue).Select(v => v!.Value).ToArray();
        // With the default "F1", present values {1.25, 2} summed give "3.3" because ToString
        // rounds to one decimal.
        return present.Length == 0 ? Absent : reduce(present).ToString(format);
    }
}
