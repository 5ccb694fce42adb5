/*
 * Positional records holding an RTSP relay's host, port, username, token, URL base and streams.
 */
using System.Collections.Generic;

namespace ZaltaTro.Core.Surveillance
{
    public record RtspRelayInfo(string Host, int Port, string Username, string Token, string UrlBase, IReadOnlyList<RtspRelayStream> Streams);
    public record RtspRelayStream(string Path, bool IsSub, string Url);
}
