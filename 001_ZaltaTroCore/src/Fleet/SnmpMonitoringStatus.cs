namespace ZaltaTro.Core.Fleet;

/// <summary>
/// Operator-facing SNMP monitoring indicator per found device. <see cref="Verifying"/> is
/// the immediate default, with the actual SNMP poll confirming or downgrading it in the background.
/// </summary>
public enum SnmpMonitoringStatus
{
    /// <summary>Default/immediate on scan-time SNMP detection; confirmation runs in the background.</summary>
    Verifying,

    /// <summary>The background verification attempt succeeded.</summary>
    Active,

    /// <summary>
    /// The device implies SNMP is possible, but no SNMP credential was usable.
    /// </summary>
    NeedsCredential,

    /// <summary>The background verification attempt failed/timed out.</summary>
    VerificationFailed,

    /// <summary>No response within the initial detection window.</summary>
    NotResponding,
}
