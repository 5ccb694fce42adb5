using System;

namespace ZaltaTro.Core.Infra;

/// <summary>
/// Exception type for WLC API errors.
/// </summary>
public class WlcException : Exception
{
    public int StatusCode { get; }

    /// <summary>
    /// StatusCode is stored as given, with no range check, and the message goes to the base
    /// Exception.
    /// </summary>
    public WlcException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}
