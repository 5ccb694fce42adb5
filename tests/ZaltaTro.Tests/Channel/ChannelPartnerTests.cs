/*
 * Tests the channel-partner flow. SadminSessionClient posts to /api/sadmin/session with the
 * regular user's bearer token and, on success, sets the granted access token on a second client.
 * ChannelPartnerClient then uses that second client for bulk serial pre-claims, so authentication
 * has to come first. Refusals from the session call come back as a failed result, while refusals
 * from the pre-claim call throw ChannelPartnerException.
 */
using System.Net;
using ZaltaTro.Core.Channel;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Channel;

public class ChannelPartnerTests
{
    [Fact]
    public async Task Partner_access_is_granted_then_serials_are_pre_claimed_for_a_customer()
    {
        var cloud = new FakeCloud()
            .OnJson("POST", "/api/sadmin/session", """{"access_token":"sa-1","token_type":"bearer"}""")
            .OnJson("POST", "/api/sadmin/devices/pre-claim-bulk",
                """{"total":2,"succeeded":1,"failed":1,"results":[{"ok":true,"sn_input":"a1","sn":"A1"},{"ok":false,"sn_input":"b2","error":"unknown serial"}]}""");
        // Both clients share one fake. The first carries the user's token; the second starts with
        // none until the session grants one.
        var api = cloud.Client("user-token");
        var sadmin = cloud.Client(null);
        var session = new SadminSessionClient(api, sadmin);

        var auth = await session.AuthenticateFromRegularSessionAsync();
        var result = await new ChannelPartnerClient(sadmin).PreClaimBulkAsync(new BulkPreClaimRequest(["a1", "b2"], "c@x", ""));

        Assert.True(auth.Success);
        // The session request goes out with the user token, and the pre-claim goes out with the
        // granted sa-1. This shows the token was stored on the second client.
        Assert.Equal(("Bearer user-token", "Bearer sa-1"), (cloud.Requests[0].Authorization, cloud.Requests[1].Authorization));
        // An empty security code is still sent as "" rather than dropped.
        Assert.Equal("""{"device_sns":["a1","b2"],"customer_email":"c@x","security_code":""}""", cloud.Requests[1].Body);
        // The reply has no customer_email, so the result takes it from the request.
        Assert.Equal((2, 1, "c@x"), (result.Total, result.Failed, result.CustomerEmail));
        // SerialNumber comes from the normalised "sn", not the typed "sn_input", and a failed row
        // carries its error text.
        Assert.Equal(("A1", "unknown serial"), (result.Results[0].SerialNumber, result.Results[1].Error));
    }

    [Theory]
    [InlineData(403, """{"detail":"not a channel partner"}""", "not a channel partner")]
    [InlineData(200, """{"token_type":"bearer"}""", "The server granted partner access without a token.")]
    public async Task Refused_partner_access_is_a_failed_result(int status, string body, string message)
    {
        var cloud = new FakeCloud().OnJson("POST", "/api/sadmin/session", body, (HttpStatusCode)status);
        var sadmin = cloud.Client(null);

        var auth = await new SadminSessionClient(cloud.Client(), sadmin).AuthenticateFromRegularSessionAsync();

        Assert.Equal((false, message, null), (auth.Success, auth.ErrorMessage, sadmin.BearerToken));
    }

    [Fact]
    public async Task Without_a_signed_in_session_nothing_is_asked()
    {
        var cloud = new FakeCloud();

        // With no token on the regular client, authentication fails before any request is made.
        var auth = await new SadminSessionClient(cloud.Client(null), cloud.Client(null)).AuthenticateFromRegularSessionAsync();

        Assert.False(auth.Success);
        Assert.Empty(cloud.Requests);
    }

    [Fact]
    public async Task Pre_claim_refusal_throws_with_the_servers_reason()
    {
        // Here the detail is an object, and its "message" becomes the exception text alongside
        // status 429.
        var cloud = new FakeCloud().OnJson("POST", "/api/sadmin/devices/pre-claim-bulk", """{"detail":{"message":"quota exceeded"}}""", HttpStatusCode.TooManyRequests);

        var ex = await Assert.ThrowsAsync<ChannelPartnerException>(() =>
            new ChannelPartnerClient(cloud.Client()).PreClaimBulkAsync(new BulkPreClaimRequest(["a"], "c@x")));

        Assert.Equal((429, "quota exceeded"), (ex.StatusCode, ex.Message));
    }
}
