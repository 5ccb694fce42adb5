using System.Net;

namespace ZaltaTro.Core.Vpn;

/// <summary>
/// Watches the resolved address set of a VPN hub endpoint hostname and triggers
/// an in-process tunnel reconnect when it changes.
/// </summary>
/// <remarks>
/// Why this exists (see
/// <c>SITE-SETUP-vpn.md</c>'s "Dual-WAN failover and multi-homed VPN endpoints"
/// section): ZaltaTro's point-to-point WireGuard tunnel
/// (<see cref="VpnManager"/>'s userspace WireGuardNT path) is pinned to exactly
/// one concrete endpoint host for its entire lifetime. That is correct for a
/// single public-IP hub, and it also works fine on a split-horizon hub (distinct
/// DNS for the public and LAN hostnames and a strict hub-wg firewalld
/// zone): the hostname genuinely resolves to the same public address everywhere.
/// It is the multi-homed-hub-behind-dual-WAN case that is unresolved -- if the
/// hub has two public interfaces with two different IPs sharing the same DNS
/// name (not literally true for the recommended FQDN + UDM Pro CNAME shape, but
/// structurally possible for a hub whose WAN failed over while the companion's
/// endpoint value stayed the same), pinning the first endpoint's resolved IP for
/// the tunnel's entire lifetime would keep retransmitting to a dead IP even
/// though the second WAN is perfectly reachable under the same hostname.
/// Reconnecting (tearing down and recreating the userspace adapter and
/// re-resolving the endpoint from scratch -- see
/// <see cref="VpnManager.ReconnectActiveTunnelAsync"/>) lets a fresh resolution
/// pick up whatever is actually live now. This is the fix for
/// that unresolved question, with no kernel/OS WireGuard dependency: the
/// companion's userspace adapter persists across a reconnect (same LUID), so
/// the per-adapter firewall rule and idle-quiesce pause both keep working
/// unmodified.
///
/// This monitor is purely a <i>detector</i> -- it knows nothing about
/// WireGuardNT, adapters, or firewall rules; each caller (the Avalonia desktop
/// app; the MAUI host is not wired per CLAUDE.md's MAUI-host-is-frozen rule) owns
/// what "reconnect" concretely means by supplying its own
/// <see cref="IHubTunnelReconnector"/>. It also knows nothing about which
/// hostname it was given being the <i>server's</i> public hostname vs. any other
/// hostname; the caller is responsible for deciding whether monitoring is
/// appropriate at all (e.g. skip the public-IPv4-literal case entirely -- a
/// literal address never changes, and monitoring it would only ever be a no-op
/// plus a confusing log line on every poll).
///
/// <para><b>What only field validation against a real multi-WAN hub can prove</b>
/// (see <c>SITE-SETUP-vpn.md</c>'s
/// "Dual-WAN failover and multi-homed VPN endpoints" section): the common
/// recommended deployment shape (one VPN FQDN -> UDM Pro WAN DDNS CNAME ->
/// current public IP) resolves to exactly the same single A record before and
/// after the WAN's public IP changes, because the CNAME chain stays stable while
/// only the chain's final target changes. In that shape this monitor correctly
/// detects <b>nothing</b> -- the companion only ever knows the hostname (PIA's
/// native config file format has no slot for a concrete IP there, plain wg-quick
/// or the companion's own endpoint-probe both read the same "Endpoint =
/// host:port" line), so there's no fresher resolution to reconnect onto; the
/// tunnel's own WireGuard roaming handshake -- the resync-hardened re-handshake
/// already known to fire after a resume-from-sleep --
/// is what actually picks up the new public IP in that shape, entirely without
/// any companion-side action (the exact same mechanism a plain <c>wg-quick</c>
/// tunnel would use; nothing about "the client connects to a hostname" is
/// ZaltaTro-specific). This monitor's real job is the genuinely
/// multi-homed shape, where one hostname itself resolves to multiple public
/// addresses and DNS round-robin or checkpoint selection actually changes which
/// address the system picks between polls.
///
/// This is an interim in-process poll, not a replacement for the intended final
/// end state (the wg-hub's own long-lived OS tunnel service doing health checks
/// and watchdog restarts) -- this companion has no such service yet, so a poll on
/// a timer it owns is the honest in-scope option.
/// </remarks>
public sealed class HubEndpointFailoverMonitor : IDisposable
{
    /// <summary>
    /// The default cadence (order of tens of seconds to a
    /// couple of minutes): a real multi-WAN failover is rare (hours apart, not
    /// seconds), and each poll's work is one local system DNS cache lookup for an
    /// already-cached name, so being generous here costs essentially nothing in
    /// practice.
    /// </summary>
    public static readonly TimeSpan DefaultResolutionInterval = TimeSpan.FromSeconds(90);

    /// <summary>
    /// The default minimum gap between consecutive reconnects -- bounds a reconnect
    /// storm if resolution genuinely flaps for whatever reason (DNS server issue,
    /// split-horizon weirdness, round-robin across an almost-equivalent pair, etc).
    /// Each reconnect is a full tunnel teardown plus a fresh resolution -- cheap,
    /// but not so cheap that firing one every 90 seconds under a flap would be
    /// welcome. Five minutes is long enough that a pathological flap costs a clean
    /// handful of reconnects per hour at worst, and short enough that a genuine
    /// failover (which deliberately waits for the new WAN to actually be live
    /// before registering/DDNS catches up, per
    /// <c>SITE-SETUP-vpn.md</c>'s dual-WAN section) still gets corrected well
    /// inside the same reconciliation window.
    /// </summary>
    public static readonly TimeSpan DefaultReconnectCooldown = TimeSpan.FromMinutes(5);

    private readonly string _hostname;
    private readonly IDnsResolver _dnsResolver;
    private readonly IHubTunnelReconnector _reconnector;
    private readonly TimeSpan _reconnectCooldown;
    private readonly Action<string> _log;
    private readonly Timer? _pollTimer;

    private IReadOnlyList<string>? _lastKnownAddresses;
    private DateTimeOffset? _lastReconnectAt;

    public HubEndpointFailoverMonitor(
        string hostname,
        IDnsResolver dnsResolver,
        IHubTunnelReconnector reconnector,
        Action<string>? log = null)
        : this(
            hostname,
            dnsResolver,
            reconnector,
            resolutionInterval: DefaultResolutionInterval,
            reconnectCooldown: DefaultReconnectCooldown,
            log: log)
    {
    }

    public HubEndpointFailoverMonitor(
        string hostname,
        IDnsResolver dnsResolver,
        IHubTunnelReconnector reconnector,
        TimeSpan resolutionInterval,
        TimeSpan reconnectCooldown,
        Action<string>? log = null)
    {
        _hostname = hostname;
        _dnsResolver = dnsResolver;
        _reconnector = reconnector;
        _reconnectCooldown = reconnectCooldown;
        _log = log ?? (static _ => { });

        // A Timer created at construction (not left to the first ConnectAsync call)
        // is deliberately simpler than the kill-switch's on-demand schedule/cancel
        // pattern would be: this monitor instance is actually alive for the whole
        // time a tunnel is configured (VpnManager creates it inside
        // EnsureAdapterCreatedAsync, the first point where WireGuardNT is actually
        // reached -- see that method's own comment) and torn down on disconnect, so
        // "tie the timer's lifetime to this object's lifetime" aligns with the
        // tunnel's own lifetime without needing extra plumbing. An InfiniteTimeSpan
        // resolutionInterval (the test seam for "never fires on its own") skips
        // creating the Timer entirely rather than creating one that can never fire --
        // a test only ever calls CheckAndReconcileAsync directly in that case.
        if (resolutionInterval != Timeout.InfiniteTimeSpan)
        {
            // The callback discards the task. Any exception that escapes CheckAndReconcileAsync
            // goes unobserved, and ticks can overlap if a reconnect runs longer than the interval.
            _pollTimer = new Timer(
                callback: state => _ = CheckAndReconcileAsync(),
                state: null,
                dueTime: resolutionInterval,
                period: resolutionInterval);
        }
    }

    /// <summary>
    /// One resolve-and-maybe-reconnect pass. Exposed publicly (and takes an
    /// explicit cancellation token) so tests can drive the exact transition
    /// sequence deterministically without waiting on a real timer's first tick --
    /// this is the seam the task calls out as necessary.
    ///
    /// <para>The very first successful resolution after construction only seeds
    /// the "last known addresses" baseline -- nothing to compare against yet, so
    /// no reconnect fires and the method returns <c>false</c>. A subsequent
    /// resolution whose sorted address set differs from the baseline fires a
    /// reconnect (subject to the cooldown) and returns <c>true</c>. An unchanged
    /// resolution returns <c>false</c> without touching the reconnector at all --
    /// the steady-state "no DNS change, nothing to do" case. A resolution
    /// failure (DNS timeout, NXDOMAIN) returns <c>false</c> too and keeps the
    /// last-known baseline untouched: an in-process monitor cannot distinguish a
    /// real endpoint move from a momentary resolver hiccup any more reliably than
    /// the tunnel itself can, so acting on a failed lookup would risk a spurious
    /// reconnect storm for no benefit (the currently established tunnel is
    /// already working fine in that case -- leaving the configured endpoint
    /// untouched is the safer default, exactly as the resolver-failure
    /// preservation behavior does for the kill-switch).</para> </summary>
    public async Task<bool> CheckAndReconcileAsync(CancellationToken ct = default)
    {
        IReadOnlyList<IPAddress> resolved;
        try
        {
            // A failure here must not move the baseline. The catch below returns before any state
            // is touched, so the next successful lookup is still compared with the last good set.
            resolved = await _dnsResolver.ResolveAsync(_hostname, ct);
        }
        catch (Exception ex)
        {
            _log($"HubEndpointFailoverMonitor: DNS resolution for '{_hostname}' failed, keeping the currently-configured endpoint: {ex.Message}");
            return false;
        }

        // An empty answer is treated like a failed lookup. Seeding or comparing with an empty set
        // would make the next real answer look like an endpoint change.
        if (resolved.Count == 0)
        {
            _log($"HubEndpointFailoverMonitor: DNS resolution for '{_hostname}' returned no addresses, keeping the currently-configured endpoint.");
            return false;
        }

        var current = resolved
            .Select(a => a.ToString())
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToList();

        if (_lastKnownAddresses is null)
        {
            // First resolution since construction/last tunnel-up -- nothing to
            // compare against yet; record it without acting on anything.
            _lastKnownAddresses = current;
            return false;
        }

        if (_lastKnownAddresses.SequenceEqual(current))
        {
            return false;
        }

        var previous = _lastKnownAddresses;
        // The cooldown only starts once a reconnect has succeeded. A suppressed change leaves the
        // baseline alone, so the same difference is acted on at the first poll after the cooldown
        // ends.
        if (_lastReconnectAt is { } lastReconnect &&
            DateTimeOffset.UtcNow - lastReconnect < _reconnectCooldown)
        {
            _log($"HubEndpointFailoverMonitor: '{_hostname}' resolved to [{string.Join(",", current)}] (was [{string.Join(",", previous)}]) but the last reconnect was less than {_reconnectCooldown} ago -- suppressing to avoid a reconnect storm.");
            return false;
        }

        // Nothing is locked here, so the reconnector must tolerate being called by a timer tick
        // and a direct call at the same time.
        _log($"HubEndpointFailoverMonitor: hub endpoint changed for '{_hostname}': [{string.Join(",", previous)}] -> [{string.Join(",", current)}]. This is the expected signal on a dual-WAN failover (or DNS round-robin) -- reconnecting the tunnel so it picks up the new address.");

        try
        {
            await _reconnector.ReconnectAsync(ct);
        }
        catch (Exception ex)
        {
            // Deliberately do NOT update _lastKnownAddresses or _lastReconnectAt
            // on failure: the cooldown should not be consumed by a reconnect that
            // did not actually happen (so an immediate retry on the next poll is
            // allowed if the underlying problem was transient), and the baseline
            // should not advance to addresses the tunnel never actually connected
            // to (so the next poll, if the resolution is still different then,
            // still counts as a change worth acting on).
            _log($"HubEndpointFailoverMonitor: reconnect for '{_hostname}' after an endpoint change failed: {ex.Message}");
            return false;
        }

        // The baseline and the cooldown stamp advance together and only here, after a successful
        // reconnect.
        _lastKnownAddresses = current;
        _lastReconnectAt = DateTimeOffset.UtcNow;
        _log($"HubEndpointFailoverMonitor: reconnect for '{_hostname}' completed -- tunnel is now using [{string.Join(",", current)}].");
        return true;
    }

    /// <summary>
    /// Stops the background poll. Called by <see cref="VpnManager.DisconnectAsync"/>
    /// before it tears the tunnel down -- a monitor watching an endpoint that is
    /// about to stop being used has nothing left to protect, and keeping the timer
    /// alive past that point would just mean a pointless extra DNS lookup followed
    /// by a reconnect attempt against a tunnel the user deliberately closed.
    /// </summary>
    public void Dispose()
    {
        // Disposing the timer stops future ticks but does not wait for a pass already running, so
        // a reconnect can still complete after Dispose returns.
        _pollTimer?.Dispose();
    }
}
