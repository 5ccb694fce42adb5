namespace ZaltaTro.Core.Adoption;

/// <summary>The server's parsed read of a device's label photo -- MAC and
/// serial number -- plus how sure it is.</summary>
/// <param name="Success">Whether the server's scan call itself succeeded.</param>
/// <param name="Mac">The MAC address the server read off the label, if any.</param>
/// <param name="Sn">The serial number the server read off the label, if any.</param>
/// <param name="Model">The device model the server inferred from the label, if any.</param>
/// <param name="DeviceType">The device type the server inferred from the label, if any.</param>
/// <param name="Confidence">The server's own confidence in this read.</param>
/// <param name="ErrorMessage">A server-supplied error string when the call failed.</param>
public record ScanLabelResult(
    bool Success,
    string? Mac,
    string? Sn,
    string? Model,
    string? DeviceType,
    double Confidence,
    string? ErrorMessage
);
