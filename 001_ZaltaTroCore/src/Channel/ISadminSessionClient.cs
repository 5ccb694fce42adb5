/*
 * Declares one call deriving a Sadmin authentication result from the current regular session.
 */
namespace ZaltaTro.Core.Channel;

public interface ISadminSessionClient
{
    Task<SadminAuthenticationResult> AuthenticateFromRegularSessionAsync();
}
