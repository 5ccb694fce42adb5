namespace ZaltaTro.Core.Automation;

/// <summary>
/// Outcome of a guided recovery run for a single device.
/// </summary>
public record GuidedRecoveryResult(
    int DeviceId,
    string DeviceName,
    string RootCauseGuess,
    bool PoeCycleTriggered,
    IReadOnlyList<string> StepLabels);
