/*
 * Holds the arguments for a speed test run, all of them optional, and an exception that pairs a
 * numeric status code with its message.
 */
namespace ZaltaTro.Core.Fiber;

public record PonSpeedTestRunRequest(
    IReadOnlyList<int>? TargetIds = null,
    int? ServerId = null,
    bool RunAllEnabled = false);

public class PonSpeedTestException : Exception
{
    public PonSpeedTestException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
