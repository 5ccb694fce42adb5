/*
 * Declares bulk config pushes: BuildRequest assembles a payload synchronously, and the two
 * PushAsync overloads accept either the raw parts or that payload, returning an int, the same type
 * GetJobStatusAsync and RetryAsync take as jobId.
 */
namespace ZaltaTro.Core.Automation;

public interface IBulkConfigPushClient
{
    BulkConfigJobRequestPayload BuildRequest(string name, string deviceType, IReadOnlyDictionary<string, object?> configTemplate, IReadOnlyList<string> targetDeviceIds);
    Task<IReadOnlyList<ConfigTemplate>> GetTemplatesAsync();
    Task<BulkConfigTemplateSaveResult> SaveTemplateAsync(string name, string deviceType, IReadOnlyDictionary<string, object?> configTemplate);
    Task<IReadOnlyList<BulkConfigJobStatus>> GetJobsAsync();
    Task<int> PushAsync(string name, string deviceType, IReadOnlyDictionary<string, object?> configTemplate, IReadOnlyList<string> targetDeviceIds);
    Task<int> PushAsync(BulkConfigJobRequestPayload payload);
    Task<BulkConfigJobStatus?> GetJobStatusAsync(int jobId);
    Task<int> RetryAsync(int jobId);
}
