/*
 * An exception that carries a numeric status code with its message, fixed at construction.
 */
namespace ZaltaTro.Core.Dispatch;

public class WorkOrderException : Exception
{
    public WorkOrderException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
