/*
 * Models a device entry (id, MAC, IP, optional name, receive power and diagnosis) and an exception
 * that carries an integer status code.
 */
namespace ZaltaTro.Core.Fiber;

public record FiberHealthEntry(
    int Id,
    string Mac,
    string Ip,
    string? Name,
    double? RxPower,
    string? Diagnosis);

public class FiberHealthException : Exception
{
    public int StatusCode { get; }
    public FiberHealthException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}
