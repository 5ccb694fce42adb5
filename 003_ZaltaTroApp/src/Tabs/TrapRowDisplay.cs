using ZaltaTro.Core.Fleet;

namespace ZaltaTro.App.Tabs
{
    /// <summary>
    /// Wraps a persisted <see cref="TrapEntry"/> for DataGrid binding, flattening the
    /// fields the grid shows and summarising the varbinds as a message.
    /// </summary>
    public sealed class TrapRowDisplay
    {
        /// <summary>
        /// The whole entry is kept so a handler can act on the underlying trap, for example to
        /// acknowledge it.
        /// </summary>
        public TrapRowDisplay(TrapEntry trap)
        {
            Entry = trap;
        }

        public TrapEntry Entry { get; }

        public string Severity => Entry.Severity;

        public int DeviceId => Entry.DeviceId;

        public string TrapOid => Entry.TrapOid;

        public string SourceIp => Entry.SourceIp;

        public bool Acknowledged => Entry.Acknowledged;

        public string CreatedAt => Entry.CreatedAt;

        /// <summary>
        /// Computed on every read, so it reflects Varbinds as they are at binding time.
        /// </summary>
        public string MessageDisplay => TrapVarbindSummary.Describe(Entry.Varbinds);
    }
}
