using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Gateway
{
    // ------------------------------------------------------------
    // Wire-shape records (mirror the gateway's JSON contract)
    // ------------------------------------------------------------

    public record VpnProfile(
        int Id,
        string Name,
        string LocalSubnet,
        string? LocalGateway,
        [property: JsonPropertyName("localIP")] string? LocalIp,
        bool IsDefault,
        string CreatedAt);

    /// <summary>
    /// Write shape for creating or editing a profile; unlike VpnProfile it has no Id, IsDefault or
    /// CreatedAt. The property name is pinned to "localIP" so it serializes the same as
    /// VpnProfile.LocalIp.
    /// </summary>
    public record VpnProfileWrite(
        string Name,
        string LocalSubnet,
        string? LocalGateway = null,
        [property: JsonPropertyName("localIP")] string? LocalIp = null);

    /// <summary>
    /// ConnectedAt is nullable and kept as a string, as the gateway sends it, rather than parsed to
    /// a date.
    /// </summary>
    public record VpnConnection(
        int Id,
        int SiteId,
        string SiteName,
        bool SiteOnline,
        string?  ConnectedAt,
        string  Status);

    public record VpnConnectResult(
        bool Ok,
        int ConnectionId,
        string SessionToken,
        string SiteName);

    /// <summary>
    /// SiteOnline can be false while Ok is true, so check both.
    /// </summary>
    public record VpnHeartbeatResult(bool Ok, bool SiteOnline);

    /// <summary>
    /// Raised when a gateway request fails. Carries the HTTP status code
    /// so callers can special-case 401/403/409 etc.
    /// </summary>
    public class GatewayException : Exception
    {
        /// <summary>
        /// The status code is stored as given, with no range check.
        /// </summary>
        public GatewayException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }

    /// <summary>
    /// Raised (as a 409) when the gateway rejects a write because the new
    /// mapping's IP block overlaps one already declared by another site.
    /// Surfaces the conflict list so the UI can show which site holds the
    /// block.
    /// </summary>
    public sealed class IntersiteConflictException : GatewayException
    {
        /// <summary>
        /// The status is always 409 here, so a catch on StatusCode 409 also catches this type;
        /// catch it before GatewayException to reach Conflicts.
        /// </summary>
        public IntersiteConflictException(string message,
                                          IReadOnlyList<IntersiteConflict> conflicts)
            : base(409, message)
        {
            Conflicts = conflicts;
        }

        public IReadOnlyList<IntersiteConflict> Conflicts { get; }
    }

    /// <summary>
    /// A site node in the gateway topology view, with its online and
    /// selection state and its position on the canvas.
    /// </summary>
    public sealed record GatewayTopologyNode(
        int  SiteId,
        string Name,
        bool Online,
        bool Selected,
        double X,
        double Y);
}
