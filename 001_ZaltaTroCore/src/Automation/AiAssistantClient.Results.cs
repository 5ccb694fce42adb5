using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZaltaTro.Core.Automation;

/// <summary>
/// One action proposed by the assistant in a <c>POST /ai/ask</c> or <c>POST /ai/chat</c>
/// response, confirmed by posting <see cref="ConfirmPayload"/> to <see cref="ConfirmEndpoint"/>.
/// </summary>
public record ProposedAction(
    string Action,
    string ConfirmEndpoint,
    JsonElement ConfirmPayload,
    string Description,
    string? Note);

/// <summary>
/// One response from <c>POST /ai/ask</c> or <c>POST /ai/chat</c>.
/// </summary>
public record AssistantResponse(
    string Answer,
    string MessageId,
    string? ModelUsed,
    double Confidence,
    string? ReasonCode,
    bool? NoMatch,
    string? Guardrail,
    string? Locale,
    IReadOnlyList<ProposedAction> ProposedActions);

/// <summary>
/// Thrown by <see cref="AiAssistantClient"/> when the broker rejects a call, carrying the real
/// HTTP status code.
/// </summary>
public class AiAssistantException : Exception
{
    /// <summary>
    /// Carries the broker's HTTP status alongside the message so callers can branch on the code,
    /// not the text.
    /// </summary>
    public AiAssistantException(int statusCode, string message) : base(message)
    {
        // Set once here; the property has no setter, so the code never changes after construction.
        StatusCode = statusCode;
    }

    /// <summary>
    /// The HTTP status the broker returned when it rejected the call.
    /// </summary>
    public int StatusCode { get; }
}

/// <summary>
/// The typed device-command outcome, plus the convenience display text.
/// </summary>
public record AiCommandResult(
    string Intent,
    int? DeviceId,
    string? Summary,
    string? RootCause,
    string? Message)
{
    /// <summary>First non-empty of Summary → RootCause → Message, else an empty string.</summary>
    public string DisplayText =>
        !string.IsNullOrEmpty(Summary) ? Summary
            : !string.IsNullOrEmpty(RootCause) ? RootCause
            : Message ?? string.Empty;
}
