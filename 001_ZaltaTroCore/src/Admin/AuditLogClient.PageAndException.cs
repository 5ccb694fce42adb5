using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Admin;

// AuditLogEntry: single copy built in AuditLogEntry.cs.

/// <summary>
/// A paged slice of the audit log.
/// </summary>
public record AuditLogPage(
    IReadOnlyList<AuditLogEntry> Items,
    int Total,
    int Limit,
    int Offset);

/// <summary>
/// Thrown when the platform rejects an audit log read.
/// <see cref="StatusCode"/> lets callers branch; <see cref="Exception.Message"/>
/// is human-readable.
/// </summary>
public class AuditLogException : Exception
{
    /// <summary>
    /// The message is the text shown to the user; the status is kept apart so callers can branch on
    /// it without parsing the message.
    /// </summary>
    public AuditLogException(int statusCode, string message)
        : base(message)
    {
        // Holds the raw HTTP status as an int, so non-standard codes survive unchanged.
        StatusCode = statusCode;
    }

    /// <summary>HTTP status the platform returned.</summary>
    public int StatusCode { get; }
}
