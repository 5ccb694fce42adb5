/*
 * Exception that carries an integer status code, set once at construction, alongside its message.
 */
using System;

namespace ZaltaTro.Core.Vendor;

public class VendorAdminException : Exception
{
    public VendorAdminException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
