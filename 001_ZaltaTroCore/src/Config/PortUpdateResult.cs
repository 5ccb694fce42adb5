/*
 * Holds a port update's outcome as three nullable strings: Status, MsgType and Msg.
 */
namespace ZaltaTro.Core.Config;

public record PortUpdateResult(string? Status, string? MsgType, string? Msg);
