/*
 * Reads sysDescr and sysName from a device over SNMP v2c using a community string.
 * GetSystemInfoAsync turns "ip[:port]" into an endpoint, runs the blocking Messenger.Get on the
 * thread pool with a 3-second timeout, and maps the returned variables into SnmpPollResult by
 * position. The cancellation token only stops the work before it starts; once Get runs, only its
 * own timeout ends it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace ZaltaTro.Core.Discovery
{
    public sealed record SnmpPollResult(string? SysDescr, string? SysName);

    public sealed class SnmpPollClient : ISnmpPollClient
    {
        private static readonly ObjectIdentifier SysDescrOid = new ObjectIdentifier("1.3.6.1.2.1.1.1.0");
        private static readonly ObjectIdentifier SysNameOid = new ObjectIdentifier("1.3.6.1.2.1.1.5.0");
        /// <summary>
        /// Passed to Messenger.Get in milliseconds, so this 3 seconds becomes 3000.
        /// </summary>
        private static readonly TimeSpan GetTimeout = TimeSpan.FromSeconds(3);

        public async Task<SnmpPollResult?> GetSystemInfoAsync(string deviceIp, string community,
            CancellationToken cancellationToken = default)
        {
            var endpoint = ParseEndpoint(deviceIp);
            var variables = new List<Variable>
            {
                new Variable(SysDescrOid),
                new Variable(SysNameOid),
            };
            // SNMP's Messenger.Get only takes a millisecond timeout -- it
            // has no CancellationToken of its own -- so this runs Get on a
            // background thread.
            var result = await System.Threading.Tasks.Task.Run(() =>
                Messenger.Get(VersionCode.V2, endpoint, new OctetString(community), variables,
                    (int)GetTimeout.TotalMilliseconds), cancellationToken).ConfigureAwait(false);

            // Results are read by index in request order, 0 for sysDescr and 1 for sysName, and a
            // shorter reply leaves the missing field null.
            var sysDescr = result.Count > 0 ? result[0].Data.ToString() : null;
            var sysName = result.Count > 1 ? result[1].Data.ToString() : null;
            return new SnmpPollResult(sysDescr, sysName);
        }

        /// <summary>
        /// Pure: splits "host[:port]" into an IPEndPoint, defaulting the
        /// port to 161. No DNS resolution -- assumes an IP literal.
        /// </summary>
        internal static IPEndPoint ParseEndpoint(string deviceIp)
        {
            var hostPart = deviceIp;
            var port = 161;
            var colonIndex = deviceIp.LastIndexOf(':');
            if (colonIndex > 0 && int.TryParse(deviceIp.Substring(colonIndex + 1), out var parsedPort))
            {
                hostPart = deviceIp.Substring(0, colonIndex);
                port = parsedPort;
            }
            // IPAddress.Parse throws FormatException when given a host name instead of an address.
            return new IPEndPoint(IPAddress.Parse(hostPart), port);
        }
    }
}
