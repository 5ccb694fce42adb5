/*
 * Holds one switch port's PoE watts, status and maximum watts; both wattages may be null.
 */
namespace ZaltaTro.Core.Surveillance
{
    public record SwitchPortPoe(int Port, double? Watts, string Status, double? MaxWatts);
}
