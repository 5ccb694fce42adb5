/*
 * Thrown by FillSequential when the count exceeds the available addresses; AvailableCount tells
 * how many fit.
 */
namespace ZaltaTro.Core.Surveillance;

public sealed class SequentialFillOverflowException : Exception
{
    public int AvailableCount { get; }

    public SequentialFillOverflowException(int availableCount, string message) : base(message)
    {
        AvailableCount = availableCount;
    }
}
