/*
 * Holds the status, message type and message text returned after an update; the constructor stores
 * each string unchanged and Deconstruct returns them in that same order.
 */
namespace ZaltaTro.Core.Config;

/// <summary>Status payload returned after an update.</summary>
public record class LldpUpdateResult
{
    public LldpUpdateResult(string Status, string MsgType, string Msg)
    {
        this.Status = Status;
        this.MsgType = MsgType;
        this.Msg = Msg;
    }

    public string Status { get; init; }

    public string MsgType { get; init; }

    public string Msg { get; init; }

    public void Deconstruct(out string Status, out string MsgType, out string Msg)
    {
        Status = this.Status;
        MsgType = this.MsgType;
        Msg = this.Msg;
    }
}
