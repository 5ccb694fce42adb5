/*
 * Declares one bulk pre-claim call from a request object to a result.
 */
namespace ZaltaTro.Core.Channel;

public interface IChannelPartnerClient
{
    Task<BulkPreClaimResult> PreClaimBulkAsync(BulkPreClaimRequest request);
}
