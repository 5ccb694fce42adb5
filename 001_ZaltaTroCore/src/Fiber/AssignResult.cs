namespace ZaltaTro.Core.Fiber;

/// <summary>
/// Result of assigning an ONU to a line profile: the action status, the ONU
/// serial, the profile id, the OLT serial and whether the assignment was pushed.
/// </summary>
public record AssignResult(string Status, string OnuSn, int ProfileId, string OltSn, bool Pushed);
