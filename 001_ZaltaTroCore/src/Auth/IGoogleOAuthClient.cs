/*
 * Runs Google sign-in, handing a string to the caller's openBrowser action; the call takes a
 * cancellation token.
 */
namespace ZaltaTro.Core.Auth;

public interface IGoogleOAuthClient
{
    Task<GoogleOAuthResult> AuthenticateAsync(Action<string> openBrowser, CancellationToken ct = default);
}
