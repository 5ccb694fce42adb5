using System.Collections.Generic;

namespace ZaltaTro.Core.Config;

/// <summary>
/// Parsed result of one or more <c>storm-control</c> statements for an interface or interface-range.
/// </summary>
/// <param name="Unit">Unit selector; null when not reported.</param>
/// <param name="Type">Traffic type selector; null when not reported.</param>
/// <param name="Ports">Per-port rate limits as the switch last reported them.</param>
public record StormResult(
    int? Unit,
    int? Type,
    IReadOnlyList<StormPortResult> Ports);

/// <summary>
/// Outcome of a storm-control write: the terminal status plus optional detail.
/// </summary>
/// <param name="Status">Machine-readable status token.</param>
/// <param name="MsgType">Optional sub-token identifying where the failure came from.</param>
/// <param name="Msg">Optional human-readable detail.</param>
public record StormUpdateResult(
    string Status,
    string? MsgType,
    string? Msg);
