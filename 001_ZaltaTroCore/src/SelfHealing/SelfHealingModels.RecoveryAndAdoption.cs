namespace ZaltaTro.Core.SelfHealing;

/// <summary>
/// Einzelner Konfigurations-Backup-Eintrag aus der Datenbank.
/// Aggregiert um auf das Dart UI-Backup-Modell zu passen.
/// </summary>
/// <param name="Id">Datenbank-Primärschlüssel.</param>
/// <param name="Version">Versionsnummer (MAX+1 pro Exporttyp).</param>
/// <param name="Source">Exporttyp: "full_backup" oder "site_recovery".</param>
/// <param name="VersionLabel">Optionales Label vom Nutzer.</param>
/// <param name="CreatedBy">FK auf users.id (null wenn Systemerstellung).</param>
/// <param name="IsActive">true wenn diese Version autoritativ ist.</param>
/// <param name="CreatedAt">UTC-Zeitstempel der Erstellung.</param>
public record RecoveryConfigBackup(
    int Id,
    int Version,
    string Source,
    string VersionLabel,
    int? CreatedBy,
    bool IsActive,
    string CreatedAt);

/// <summary>
/// Ergebnis einer Sichern-Operation aggregiert aus BackupAsync + CreateRecoveryAsync.
/// </summary>
/// <param name="Success">true bei vollständigem Erfolg.</param>
/// <param name="Message">Zufügbare Erfolgsmeldung (z.B. neue Version → "Konfiguration gesichert (v7)").</param>
/// <param name="ConfigId">ID des neu erstellten site_recovery-Datensatzes; null im Fehlerfall.</param>
/// <param name="ErrorMessage">Fehlermeldung wenn Success=false; null im Erfolgsfall.</param>
public record RecoveryBackupResult(
    bool Success,
    string? Message = null,
    int? ConfigId = null,
    string? ErrorMessage = null)
{
    /// <summary>Erzeugt ein Fehlerergebnis mit der angegebenen Meldung.</summary>
    public static RecoveryBackupResult Fail(string errorMessage) =>
        new(Success: false, ErrorMessage: errorMessage);
}

// ── Adoption-Event-Projektion ─────────────────────────────────────────────────────────────────

/// <summary>
/// Einzelner Eintrag aus der identity-Domäne: Adopt / Claim / MAC-Änderung.
/// </summary>
/// <param name="Id">Datenbank-Primärschlüssel.</param>
/// <param name="DeviceId">
/// Die am Ereignis beteiligte Geräte-ID (zugewiesen bzw. ersetzt).
/// NULL bei einem misslungenen Adopt (no effect vor dem Upsert).
/// </param>
/// <param name="EventType">"Adopt", "Claim" oder "MAC-Change".</param>
/// <param name="OldMac">MAC des vormaligen Geräts (undefiniert bei Adopt).</param>
/// <param name="NewMac">Neue MAC-Adresse.</param>
/// <param name="Port">Port-Index im SDS-Protokoll (null wenn nicht dokumentiert).</param>
/// <param name="Detail">Optionale Ergänzung (codeContent, originalName etc.).</param>
/// <param name="CreatedAt">UTC-Datum/Zeit des Ereignisses.</param>
public record AdoptionEvent(
    int Id,
    int? DeviceId,
    string EventType,
    string? OldMac,
    string NewMac,
    int? Port,
    string? Detail,
    string CreatedAt);

/// <summary>
/// Ergebnis der Identity-Service-Events-Abfrage: Liste aller identity_events.
/// </summary>
/// <param name="Events">Chronologisch absteigend sortierte Liste.</param>
/// <param name="Success">false wenn DB-Zugriff fehlschlug.</param>
/// <param name="ErrorMessage">Fehlermeldung im Fehlerfall; null im Erfolgsfall.</param>
public record AdoptionEventsResult(
    IReadOnlyList<AdoptionEvent> Events,
    bool Success,
    string? ErrorMessage = null)
{
    /// <summary>Erzeugt ein leeres Fehlerergebnis.</summary>
    public static AdoptionEventsResult Empty(string errorMessage) =>
        new(Events: [], Success: false, errorMessage);
}
