using ZaltaTro.Core;
using ZaltaTro.Core.Auth;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZaltaTro.App;

/// <summary>
/// Creates the service API token helpers used by SyncAgent provisioning: a validator that
/// checks a persisted token against the server and a minter that creates a new one from the
/// JWT session.
/// </summary>
public static class SyncAgentProvisioning
{
    internal const string ServiceTokenName = "FenvoRix SyncAgent Service";

    /// <summary>
    /// Returns a validator that reports whether the candidate token is accepted by the
    /// token usage endpoint.
    /// </summary>
    internal static Func<string, CancellationToken, Task<bool>> CreateServiceTokenValidator()
    {
        // Each call builds its own client and disposes it, so the validator holds no state between
        // checks.
        return async (candidate, ct) =>
        {
            using var http = new HttpClient();
            var api = new FenvoRixApiClient(http, () => ServerEndpoint.BaseUrl);
            api.SetBearerToken(candidate);
            // Any non-success status counts as rejected; network errors and cancellation surface
            // as exceptions.
            var response = await api.SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/tokens/usage"), ct);
            return response.IsSuccessStatusCode;
        };
    }

    /// <summary>
    /// Returns a minter that creates a write-scoped service token from the JWT session,
    /// or null when the server refuses.
    /// </summary>
    internal static Func<CancellationToken, Task<string?>> CreateServiceTokenMinter(string jwtToken)
    {
        // The cancellation token is ignored because the token creation call takes none.
        return async _ =>
        {
            using var http = new HttpClient();
            var authClient = new AuthClient(new FenvoRixApiClient(http, () => ServerEndpoint.BaseUrl));
            var result = await authClient.CreateApiTokenAsync(jwtToken, "write", ServiceTokenName);
            // A refused request yields null rather than an exception, so callers must test for
            // null.
            return result.Success ? result.Token : null;
        };
    }
}
