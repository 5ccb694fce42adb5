using System;

namespace ZaltaTro.Core.Diagnostics
{
    /// <summary>Record view of one <see cref="CompanionLog"/> entry.</summary>
    public sealed record CompanionLogRecord(
        CompanionLogLevel Level,
        string Source,
        string Message,
        Exception? Exception,
        DateTimeOffset Timestamp)
    {
        /// <summary>Renders the entry as a one-line text using <see cref="CompanionLog"/>'s line format.</summary>
        public string ToLine() => CompanionLog.FormatLine(Level, Source, Message, Exception, Timestamp);
    }
}
