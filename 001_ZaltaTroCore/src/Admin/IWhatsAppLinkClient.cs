/*
 * Creates a link token, reads the link status and unlinks the account.
 */
namespace ZaltaTro.Core.Admin;

public interface IWhatsAppLinkClient
{
    Task<WhatsAppLinkToken> CreateTokenAsync();
    Task<WhatsAppLinkStatus> GetStatusAsync();
    Task UnlinkAsync();
}
