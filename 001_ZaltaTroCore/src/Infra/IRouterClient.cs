/*
 * Router client for listing, adding, polling and deleting routers, and reading and pushing a
 * router's config.
 */
namespace ZaltaTro.Core.Infra;

public interface IRouterClient
{
    Task<RouterList> GetRoutersAsync();
    Task AddRouterAsync(RouterCreate router);
    Task<RouterPollResult> PollAsync(int id);
    Task DeleteAsync(int id);
    Task<RouterConfig> GetConfigAsync(int id);
    Task PushConfigAsync(int id, RouterConfigPush config);
}
