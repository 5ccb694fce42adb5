using System;

namespace ZaltaTro.Core.Admin;

/// <summary>Thrown by TenantAdminClient when a request fails; carries the FastAPI "detail" text.</summary>
public class TenantAdminException : Exception
{
    /// <summary>
    /// HTTP status of the failed response, kept apart from the message so callers can branch on it
    /// (for example 403 or 409) without parsing text.
    /// </summary>
    public int StatusCode { get; }

    public TenantAdminException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}
