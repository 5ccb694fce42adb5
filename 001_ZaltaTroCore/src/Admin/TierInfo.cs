using System.Collections.Generic;

namespace ZaltaTro.Core.Admin;

/// <summary>
/// A user's tier plus the page-access filter derived from it.
/// Page Access: the UI shows only the pages in
/// <see cref="Pages"/> to non-Admin users.
/// <paramref name="DeviceControl"/> drives the per-device Control write-gate and
/// device-row context-menu Control actions; <paramref name="CanShare"/> / <paramref name="CanAdmin"/> /
/// <paramref name="IsSuperadmin"/> drive Device Sharing.
/// </summary>
public record TierInfo(
    string Tier,
    IReadOnlyList<string> Pages,
    bool DeviceControl,
    bool CanShare,
    bool CanAdmin,
    bool IsSuperadmin);
