/*
 * Holds fixed lookup tables and the row records that the switch configuration tab shows in its
 * port cards and PoE grid. The records turn nullable device values into display strings. Their
 * labels are static, so calling SetLabels changes the text for every instance, including rows that
 * already exist.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZaltaTro.App.Tabs;

public partial class SwitchConfigTab : UserControl, IDisposable
{
    /// <summary>
    /// Sixteen STP bridge priorities, stepping by 4096 from 0 to 61440, since a bridge priority
    /// must be a multiple of 4096.
    /// </summary>
    private static readonly int[] StpPriorityValues =
    {
        0, 4096, 8192, 12288, 16384, 20480, 24576, 28672,
        32768, 36864, 40960, 45056, 49152, 53248, 57344, 61440
    };

    private static readonly string[] MacTableDisplayKeys = { "mac", "vlan", "port" };

    private sealed record PortCardItem(int Port, bool? OperStatus, string? Descp, Brush StatusBrush)
    {
        private static string _upLabel = "Up";
        private static string _downLabel = "Down";

        public static void SetLabels(string up, string down) { _upLabel = up; _downLabel = down; }

        /// <summary>
        /// A non-blank description wins; otherwise only OperStatus true shows the up label, and
        /// both false and null show the down label.
        /// </summary>
        public string DisplayLabel => !string.IsNullOrWhiteSpace(Descp) ? Descp! : (OperStatus == true ? _upLabel : _downLabel);
    }

    private sealed record PoeGridRow(int Port, bool? PortEnable, string? PortType, int? PortPowerLimit, bool? PortWatchDog)
    {
        private static string _enabledLabel = "Enabled";
        private static string _disabledLabel = "Disabled";
        private static string _noLimitLabel = "No Limit";

        public static void SetLabels(string enabled, string disabled, string noLimit)
        {
            _enabledLabel = enabled;
            _disabledLabel = disabled;
            _noLimitLabel = noLimit;
        }

        public string EnabledLabel => PortEnable == true ? _enabledLabel : _disabledLabel;

        /// <summary>
        /// A null limit shows the no-limit label; a limit of 30 shows as "30".
        /// </summary>
        public string PowerLimitLabel => PortPowerLimit is int limit ? limit.ToString() : _noLimitLabel;

        /// <summary>
        /// Shares the enabled and disabled labels with EnabledLabel, so a null watchdog reads as
        /// disabled.
        /// </summary>
        public string WatchDogLabel => PortWatchDog == true ? _enabledLabel : _disabledLabel;
    }
}
