namespace ZaltaTro.Core.Recording;

/// <summary>Ein einzelner Kamera-Fehlerbericht aus der periodischen Wartung.</summary>
/// <param name="CameraId">Konfigurations-ID der betroffenen Kamera.</param>
/// <param name="Reason">Quelle des Fehlers.</param>
/// <param name="Exception">Die auftretende Ausnahme (kann null sein).</param>
public record RecordingMaintenanceFailure(
    string              CameraId,
    string              Reason,
    Exception?          Exception);
