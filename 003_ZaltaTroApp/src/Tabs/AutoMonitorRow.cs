using System;
using ZaltaTro.Core.Fleet;

namespace ZaltaTro.App.Tabs
{
    /// <summary>
    /// A discovered device with a checkbox, for the auto-monitor review grid. Unlike
    /// <see cref="SelectableScanDevice"/>, <see cref="Selected"/> defaults FALSE: this list is
    /// the result of an unattended scan, so approval is a deliberate per-row act.
    /// <para/>
    /// Status and last-sample captions are translated, since they are user-visible UI copy.
    /// </summary>
    public sealed class AutoMonitorRow
    {
        /// <summary>
        /// Localisation lookup taking a key and returning text; it is called on every read of the
        /// caption properties.
        /// </summary>
        private readonly Func<string, string> _locGet;

        public AutoMonitorRow(AutoMonitoredSnmpDevice device, Func<string, string> locGet)
        {
            Device = device;
            // Set to false explicitly so every unattended discovery needs a deliberate approval.
            Selected = false;
            _locGet = locGet;
        }

        public bool Selected { get; set; }

        /// <summary>
        /// Lets the selected rows be matched back to their devices after the grid is rebuilt.
        /// </summary>
        public string DedupeKey => Device.DedupeKey;

        public string Ip => Device.Ip;

        public string? SysName => Device.SysName;

        public AutoMonitoredSnmpDevice Device { get; }

        /// <summary>
        /// Display name for the status column. Computed here rather than bound straight to
        /// <see cref="SnmpMonitoringStatus"/> so the wording stays localised.
        /// </summary>
        public string StatusText => Device.Status switch
        {
            SnmpMonitoringStatus.Active => _locGet("nmsTab.autoMonitorStatusActive"),
            SnmpMonitoringStatus.Verifying => _locGet("nmsTab.autoMonitorStatusVerifying"),
            SnmpMonitoringStatus.NeedsCredential => _locGet("nmsTab.autoMonitorStatusNeedsCredential"),
            SnmpMonitoringStatus.VerificationFailed => _locGet("nmsTab.autoMonitorStatusVerificationFailed"),
            SnmpMonitoringStatus.NotResponding => _locGet("nmsTab.autoMonitorStatusNotResponding"),
            _ => Device.Status.ToString(),
        };

        /// <summary>
        /// The UTC timestamp is converted to local time and shown in the short "g" format of the
        /// current culture; a null timestamp shows the "never sampled" caption.
        /// </summary>
        public string LastSampleText => Device.LastSuccessfulSampleAtUtc is { } at
            ? at.ToLocalTime().ToString("g")
            : _locGet("nmsTab.autoMonitorNeverSampled");
    }
}
