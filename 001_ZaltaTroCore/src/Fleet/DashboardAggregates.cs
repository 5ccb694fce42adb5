namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Pojedynczy port na widoku floty z ruchem in/out oraz suma w Mbps.
/// </summary>
public record DashboardTopPort(
    string DeviceName,
    string PortName,
    double InMbps,
    double OutMbps,
    double TotalMbps);

/// <summary>
/// Podsumowanie per-urzadzenie dla dashboardu: identyfikacja, status
/// oraz ruch in/out w Mbps.
/// </summary>
public record DashboardDeviceSummary(
    int DeviceId,
    string DeviceName,
    string DeviceIp,
    string Status,
    double InMbps,
    double OutMbps);
