/*
 * Exception that carries an integer status code alongside its message.
 */
namespace ZaltaTro.Core.Infra;

public class InfraDeviceException : Exception
{
    public InfraDeviceException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
