/*
 * PON speed tests: lists targets and servers, reads recent results (default 20, optionally by
 * target), and runs a test.
 */
namespace ZaltaTro.Core.Fiber;

public interface IPonSpeedTestClient
{
    Task<IReadOnlyList<PonSpeedTestTarget>> GetTargetsAsync();
    Task<IReadOnlyList<PonSpeedTestServer>> GetServersAsync();
    Task<IReadOnlyList<PonSpeedTestResult>> GetResultsAsync(int limit = 20, int? targetId = null);
    Task<IReadOnlyList<PonSpeedTestResult>> RunAsync(PonSpeedTestRunRequest request);
}
