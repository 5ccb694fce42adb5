/*
 * Exception that keeps an integer status code alongside its message.
 */
namespace ZaltaTro.Core.Infra;

public class KvmException : Exception
{
    public KvmException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
