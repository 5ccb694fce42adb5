/*
 * Saves and loads one credential bundle; load may return null when no bundle is available.
 */
namespace ZaltaTro.SyncAgent.Credentials;

public interface ISyncAgentCredentialStore
{
    Task SaveAsync(SyncAgentCredentialBundle bundle, CancellationToken cancellationToken = default);
    Task<SyncAgentCredentialBundle?> LoadAsync(CancellationToken cancellationToken = default);
}
