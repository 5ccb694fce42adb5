namespace ZaltaTro.Core.Fleet;

/// <summary>Thrown when a device share API call fails with an HTTP error.</summary>
public class DeviceSharesException : Exception
{
    public DeviceSharesException(int statusCode, string message) : base(message)
    {
        // StatusCode is the HTTP status, or 200 when a success body failed to parse.
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
