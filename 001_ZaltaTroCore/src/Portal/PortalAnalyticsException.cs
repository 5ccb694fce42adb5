/*
 * Exception that carries an HTTP status code with its message; the code is set once in the
 * constructor and is read-only afterward.
 */
using System.Text.Json;
using ZaltaTro.Core.Portal;

namespace ZaltaTro.Core.Portal;

public class PortalAnalyticsException : Exception
{
    public PortalAnalyticsException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
