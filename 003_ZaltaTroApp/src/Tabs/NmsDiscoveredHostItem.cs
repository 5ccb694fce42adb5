/*
 * Holds one discovered host's display text, identifiers and claim state as immutable,
 * value-compared data.
 */
using System.Windows;
using System.Windows.Controls;
using ZaltaTro.App.Controls;

namespace ZaltaTro.App.Tabs;

internal sealed record NmsDiscoveredHostItem(string Title, string Subtitle, string Mac, string Ip, string Name, string ClaimLabel, bool CanClaim);
