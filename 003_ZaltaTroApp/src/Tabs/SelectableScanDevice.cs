using ZaltaTro.Core.Fleet;

namespace ZaltaTro.App.Tabs
{
    /// <summary>
    /// A scan result row with a checkbox, for the subnet scanner's "pick from scan" step.
    /// <see cref="Selected"/> defaults true: a fresh scan result is almost always one the user
    /// wants to adopt, so unchecking the noise should be the one deliberate act.
    /// </summary>
    public sealed class SelectableScanDevice
    {
        public SelectableScanDevice(SnmpScanDevice device)
        {
            Device = device;
            // Pre-checked, so the user only has to uncheck the rows they don't want.
            Selected = true;
        }

        /// <summary>
        /// Plain settable property with no change notification; the checkbox binding writes to it,
        /// and code changes are not pushed back to the grid.
        /// </summary>
        public bool Selected { get; set; }

        public SnmpScanDevice Device { get; }

        public string Ip => Device.Ip;

        public string? SysName => Device.SysName;

        public string Version => Device.Version;
    }
}
