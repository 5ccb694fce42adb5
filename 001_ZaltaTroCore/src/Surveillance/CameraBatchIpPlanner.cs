/*
 * Plans and checks IPv4 address changes for a batch of camera rows. FillSequential hands out
 * consecutive addresses by raising only the last octet of a starting host, and throws
 * SequentialFillOverflowException when the batch would pass .254. Validate runs the selected rows
 * through ordered checks and records a ValidationIssue for each device and field found wrong.
 * PassingRows then keeps the selected rows whose device id has no issue at all. All text parsing
 * goes through TryParseOctets, and mask arithmetic uses 32-bit values built by OctetsToUInt32.
 */
using System.Globalization;

namespace ZaltaTro.Core.Surveillance;

public static class CameraBatchIpPlanner
{
    public static IReadOnlyList<string> FillSequential(string startIp, int count)
    {
        if (count <= 0)
        {
            return Array.Empty<string>();
        }

        if (!TryParseOctets(startIp, out var startOctets))
        {
            throw new ArgumentException($"'{startIp}' is not a valid IPv4 address.", nameof(startIp));
        }

        var lastOctet = startOctets[3];
        // Only the last octet is tested here, whatever the real mask is, so .0 and .255 are always
        // refused as a start.
        if (lastOctet is 0 or 255)
        {
            throw new ArgumentException($"'{startIp}' is a network or broadcast address, not a usable starting host address.", nameof(startIp));
        }

        var availableCount = (254 - lastOctet) + 1;
        if (count > availableCount)
        {
            throw new SequentialFillOverflowException(
                availableCount,
                $"Only {availableCount} address(es) available starting from {startIp} before reaching the broadcast address; {count} requested.");
        }

        var ips = new List<string>(count);
        for (var i = 0; i < count; i++)
        {
            ips.Add($"{startOctets[0]}.{startOctets[1]}.{startOctets[2]}.{(lastOctet + i).ToString(CultureInfo.InvariantCulture)}");
        }

        return ips;
    }

    public static IReadOnlyList<ValidationIssue> Validate(
        IReadOnlyList<BatchIpRow> rows,
        IReadOnlyCollection<string> knownDeviceIps,
        IReadOnlyCollection<string> localHostIps)
    {
        var issues = new List<ValidationIssue>();
        var selected = rows.Where(r => r.Selected).ToList();
        // Current addresses of every row, selected or not. Known devices holding one of these are
        // left out of the collision set, because their address is part of the batch itself.
        var batchCurrentIps = new HashSet<string>(rows.Select(r => r.CurrentIp), StringComparer.Ordinal);
        var unchangingKnownIps = new HashSet<string>(
            knownDeviceIps.Where(ip => !batchCurrentIps.Contains(ip)),
            StringComparer.Ordinal);
        var localSet = new HashSet<string>(localHostIps, StringComparer.Ordinal);

        var parseable = new List<BatchIpRow>();

        foreach (var row in selected)
        {
            if (!TryParseOctets(row.NewIp, out var newOctets))
            {
                issues.Add(new ValidationIssue(row.DeviceId, "NewIp", ValidationIssueCode.MalformedIp, $"'{row.NewIp}' is not a valid IPv4 address."));
                continue;
            }

            if (TryParseOctets(row.Submask, out var maskOctets) && IsContiguousMask(maskOctets))
            {
                var mask = OctetsToUInt32(maskOctets);
                var hostBits = ~mask;
                var hostPart = OctetsToUInt32(newOctets) & hostBits;
                if (hostPart == 0 || hostPart == hostBits)
                {
                    issues.Add(new ValidationIssue(row.DeviceId, "NewIp", ValidationIssueCode.NetworkOrBroadcastAddress, $"'{row.NewIp}' is the network or broadcast address under submask '{row.Submask}'."));
                    continue;
                }
            }

            parseable.Add(row);
        }

        // Every row that shares a target address gets its own issue, so none of the duplicates
        // passes.
        foreach (var group in parseable.GroupBy(r => r.NewIp, StringComparer.Ordinal).Where(g => g.Count() > 1))
        {
            foreach (var row in group)
            {
                issues.Add(new ValidationIssue(row.DeviceId, "NewIp", ValidationIssueCode.DuplicateInBatch, $"'{row.NewIp}' is targeted by more than one camera in this batch."));
            }
        }

        // Rows that already have a NewIp issue are skipped. The else-if order below means each
        // remaining row gets at most one more NewIp issue, with the in-batch conflict checked
        // first.
        foreach (var row in parseable.Where(r => !issues.Any(i => i.DeviceId == r.DeviceId && i.Field == "NewIp")))
        {
            // This compares against all rows, including unselected ones. A row whose new address
            // equals its own current address is not treated as a collision with a known device.
            if (rows.Any(other => other.DeviceId != row.DeviceId && string.Equals(other.CurrentIp, row.NewIp, StringComparison.Ordinal)))
            {
                issues.Add(new ValidationIssue(row.DeviceId, "NewIp", ValidationIssueCode.TransientConflictInBatch, $"'{row.NewIp}' is another camera's current address in this same batch (it has not changed yet when this call would be sent)."));
            }
            else if (!string.Equals(row.CurrentIp, row.NewIp, StringComparison.Ordinal) && unchangingKnownIps.Contains(row.NewIp))
            {
                issues.Add(new ValidationIssue(row.DeviceId, "NewIp", ValidationIssueCode.CollidesWithKnownDevice, $"'{row.NewIp}' is already in use by a device known to this app."));
            }
            else if (localSet.Contains(row.NewIp))
            {
                issues.Add(new ValidationIssue(row.DeviceId, "NewIp", ValidationIssueCode.EqualsLocalHostIp, $"'{row.NewIp}' is this machine's own address."));
            }
            else if (string.Equals(row.NewIp, row.Gateway, StringComparison.Ordinal))
            {
                issues.Add(new ValidationIssue(row.DeviceId, "NewIp", ValidationIssueCode.EqualsGatewayIp, $"'{row.NewIp}' is this row's own gateway address."));
            }
        }

        foreach (var row in selected)
        {
            // Runs over every selected row, including rows already failed on NewIp, so one device
            // can carry issues in several fields.
            if (!TryParseOctets(row.Submask, out var maskOctets) || !IsContiguousMask(maskOctets))
            {
                issues.Add(new ValidationIssue(row.DeviceId, "Submask", ValidationIssueCode.MaskNotContiguous, $"'{row.Submask}' is not a valid contiguous subnet mask."));
            }
        }

        foreach (var row in selected)
        {
            // An unparseable gateway is reported with the GatewayNotInSubnet code, not a separate
            // code.
            if (!TryParseOctets(row.Gateway, out var gatewayOctets))
            {
                issues.Add(new ValidationIssue(row.DeviceId, "Gateway", ValidationIssueCode.GatewayNotInSubnet, $"'{row.Gateway}' is not a valid gateway address."));
                continue;
            }

            if (TryParseOctets(row.NewIp, out var newOctets) &&
                TryParseOctets(row.Submask, out var maskOctets) &&
                IsContiguousMask(maskOctets))
            {
                var mask = OctetsToUInt32(maskOctets);
                var subnet = OctetsToUInt32(newOctets) & mask;
                var gatewaySubnet = OctetsToUInt32(gatewayOctets) & mask;
                if (subnet != gatewaySubnet)
                {
                    issues.Add(new ValidationIssue(row.DeviceId, "Gateway", ValidationIssueCode.GatewayNotInSubnet, $"Gateway '{row.Gateway}' is not on the same subnet as new IP '{row.NewIp}' under mask '{row.Submask}'."));
                }
            }
        }

        return issues;
    }

    public static IReadOnlyList<BatchIpRow> PassingRows(IReadOnlyList<BatchIpRow> rows, IReadOnlyCollection<ValidationIssue> issues)
    {
        // An issue in any field excludes the whole device.
        var failingDeviceIds = new HashSet<string>(issues.Select(i => i.DeviceId), StringComparer.Ordinal);
        return rows.Where(r => r.Selected && !failingDeviceIds.Contains(r.DeviceId)).ToList();
    }

    private static bool IsContiguousMask(int[] octets)
    {
        var mask = OctetsToUInt32(octets);
        var inverted = ~mask;
        return (inverted & (inverted + 1)) == 0;
    }

    private static uint OctetsToUInt32(int[] octets) =>
        ((uint)octets[0] << 24) | ((uint)octets[1] << 16) | ((uint)octets[2] << 8) | (uint)octets[3];

    private static bool TryParseOctets(string? ip, out int[] octets)
    {
        // The output array is allocated even when parsing fails, so callers always receive four
        // octets.
        octets = new int[4];
        if (string.IsNullOrEmpty(ip))
        {
            return false;
        }

        var parts = ip.Split('.');
        if (parts.Length != 4)
        {
            return false;
        }

        for (var i = 0; i < 4; i++)
        {
            var part = parts[i];
            // Rejects empty parts, signs, spaces and parts longer than three characters before the
            // number is parsed. Leading zeros such as "010" pass and read as 10.
            if (part.Length == 0 || part.Length > 3 || !part.All(char.IsAsciiDigit))
            {
                return false;
            }

            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ||
                value is < 0 or > 255)
            {
                return false;
            }

            octets[i] = value;
        }

        return true;
    }
}
