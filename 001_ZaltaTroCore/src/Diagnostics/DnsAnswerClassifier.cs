/*
 * Sorts DNS answer strings by whether their parsed addresses can be reached from another machine,
 * flagging loopback, unspecified, IPv6 link-local and IPv4 169.254.x.x addresses. Classify skips
 * strings that don't parse and counts only the ones that do. Unroutable is set only when every
 * parsable address is flagged. A partial match still returns a Reason and the flagged list, and
 * Describe picks the wording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ZaltaTro.Core.Diagnostics;

public sealed record DnsAnswerVerdict(
    bool Unroutable,
    string? Reason,
    IReadOnlyList<string> UnroutableIps);

public static class DnsAnswerClassifier
{
    /// <summary>
    /// Null input, empty input, input with no parsable address and input with no flagged address
    /// all return the same verdict: not unroutable, no reason and an empty list.
    /// </summary>
    public static DnsAnswerVerdict Classify(IReadOnlyList<string>? ips)
    {
        if (ips is null || ips.Count == 0)
        {
            return new DnsAnswerVerdict(false, null, Array.Empty<string>());
        }

        var bad = new List<string>();
        int validCount = 0;
        foreach (string ip in ips)
        {
            if (!IPAddress.TryParse(ip, out IPAddress? parsed))
            {
                continue;
            }
            validCount++;
            if (IsUnroutable(parsed))
            {
                bad.Add(ip);
            }
        }

        if (validCount == 0)
        {
            return new DnsAnswerVerdict(false, null, Array.Empty<string>());
        }

        if (bad.Count == 0)
        {
            return new DnsAnswerVerdict(false, null, Array.Empty<string>());
        }

        bool all = bad.Count == validCount;
        return new DnsAnswerVerdict(Unroutable: all, Reason: Describe(bad, all), UnroutableIps: bad);
    }

    public static bool IsUnroutable(IPAddress ip)
    {
        return IPAddress.IsLoopback(ip)
            || ip.Equals(IPAddress.Any)
            || ip.Equals(IPAddress.IPv6Any)
            || (ip.IsIPv6LinkLocal)
            || (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && IsIPv4LinkLocal(ip));
    }

    private static bool IsIPv4LinkLocal(IPAddress ip)
    {
        // Only four-byte addresses starting with 169.254 match.
        byte[] octets = ip.GetAddressBytes();
        return octets.Length == 4 && octets[0] == 169 && octets[1] == 254;
    }

    private static string Describe(IReadOnlyList<string> bad, bool all)
    {
        string list = string.Join(", ", bad);
        bool containsLoopback = bad.Any(s => IPAddress.TryParse(s, out IPAddress? p) && IPAddress.IsLoopback(p));
        // The "this machine" message needs every address to be bad and at least one to be
        // loopback, so a mix of loopback and link-local addresses still gets it.
        if (!all)
        {
            return "DNS answered with " + list + ", which cannot be reached from another machine. Other addresses in the answer look usable, so this may be harmless -- but if FenvoRix is unreachable, start here.";
        }
        if (!containsLoopback)
        {
            return "DNS answered, but every address it returned (" + list + ") is unusable from this network. Ask your network administrator to check what this name resolves to.";
        }
        return "DNS answered, but it points at " + list + " (this machine). If FenvoRix is not installed on this machine, your DNS server or hosts file is sending this name to the wrong place. Check the hosts file on this PC first, then your DNS server.";
    }
}
