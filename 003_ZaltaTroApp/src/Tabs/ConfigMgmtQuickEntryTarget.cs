namespace ZaltaTro.App.Tabs;

/// <summary>
/// Which configuration-management surface a quick entry should land on.
/// </summary>
public enum ConfigMgmtQuickEntryTarget
{
    /// <summary>Open the per-device config backup/restore surface.</summary>
    BackupRestore,

    /// <summary>Select the QR Transfer sub-tab.</summary>
    QrTransfer,

    /// <summary>Select the Firmware Update sub-tab.</summary>
    FirmwareUpdate,
}
