/*
 * Reads canary status from, and records runs to, the file named by FilePath.
 */
namespace ZaltaTro.Core.Adoption;

public interface IAutoAdoptCanaryStore
{
    string FilePath { get; }

    CanaryStatus Read();

    bool TryRecordRun(CanaryRunResult result, out string? error);
}
