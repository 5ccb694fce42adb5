namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Result of an XAI CGI write attempt: whether it succeeded, the response <paramref name="Body"/>,
/// an optional <paramref name="Detail"/> text, and the <paramref name="UsedAuthId"/> flag.
/// </summary>
public record CgiWriteResult(bool Success, string? Body, string? Detail, bool UsedAuthId);
