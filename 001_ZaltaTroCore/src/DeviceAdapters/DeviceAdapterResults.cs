namespace ZaltaTro.Core.DeviceAdapters;

/// <summary>
/// Outcome of one adapter read. <see cref="Data"/> holds the normalized values on success and is
/// null otherwise; <see cref="Message"/> says why a failed read failed.
/// </summary>
public sealed record ReadResult(
    ReadOutcome Outcome,
    string CommandId,
    IReadOnlyDictionary<string, string>? Data,
    string? Message)
{
    public bool Success => Outcome == ReadOutcome.Success;

    public static ReadResult Ok(string commandId, IReadOnlyDictionary<string, string> data) =>
        new(ReadOutcome.Success, commandId, data, null);

    public static ReadResult Fail(ReadOutcome outcome, string commandId, string message) =>
        new(outcome, commandId, null, message);
}

/// <summary>
/// Outcome of one adapter write; <see cref="Message"/> is null on success.
/// </summary>
public sealed record WriteResult(
    WriteOutcome Outcome,
    string CommandId,
    string? Message)
{
    public bool Success => Outcome == WriteOutcome.Success;

    public static WriteResult Ok(string commandId) => new(WriteOutcome.Success, commandId, null);

    public static WriteResult Fail(WriteOutcome outcome, string commandId, string message) =>
        new(outcome, commandId, message);
}
