namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Resolves which encode a live-view consumer opens.
/// Studio presentation decisions
/// only — the wire/backend default for a request that omits the stream
/// query param is <see cref="LiveStreamKind.Main"/> independently
/// (the service's contract).
/// </summary>
public static class LiveStreamPolicy
{
    /// <summary>Wall tiles are small - the sub stream is plenty and keeps N tiles cheap.</summary>
    public const LiveStreamKind WallTile = LiveStreamKind.Sub;

    /// <summary>Full player view keeps the device's primary encode.</summary>
    public const LiveStreamKind FullView = LiveStreamKind.Main;
}
