using System.Net;
using ZaltaTro.Core.Auth;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Foundation;

public class AuthClientTests
{
    [Fact]
    public async Task Login_accepted_returns_the_token_and_sends_the_password_form()
    {
        var cloud = new FakeCloud().OnJson("POST", "/api/auth/login", """{"access_token":"jwt-1","token_type":"bearer"}""");
        var auth = new AuthClient(cloud.Client(null));

        var result = await auth.LoginAsync("ops@site.test", "s3cret", rememberMe: true);

        Assert.True(result.Success);
        Assert.Equal("jwt-1", result.JwtToken);
        Assert.Equal(LoginFailureReason.None, result.Reason);
        var body = Assert.Single(cloud.Requests).Body;
        Assert.Contains("username=ops%40site.test", body);
        Assert.Contains("password=s3cret", body);
        Assert.Contains("scope=remember_me", body);
    }

    [Theory]
    [InlineData("""{"detail":"Incorrect email or password"}""", "Incorrect email or password")]
    [InlineData("""{"detail":[{"msg":"field required"},{"loc":1},{"msg":"too short"}]}""", "field required; too short")]
    [InlineData("""{"detail":{"message":"Account locked"}}""", "Account locked")]
    [InlineData("<html>bad gateway</html>", "Login failed")]
    public async Task Login_refused_returns_the_servers_reason_without_expiring_the_session(string answer, string expectedMessage)
    {
        var cloud = new FakeCloud().OnJson("POST", "/api/auth/login", answer, HttpStatusCode.Unauthorized);
        var api = cloud.Client(null);
        var sessionExpired = false;
        api.UnauthorizedResponseReceived += _ => sessionExpired = true;

        var result = await new AuthClient(api).LoginAsync("ops@site.test", "wrong");

        Assert.False(result.Success);
        Assert.Null(result.JwtToken);
        Assert.Equal(expectedMessage, result.ErrorMessage);
        // A wrong password is a failed attempt, not an expired session.
        Assert.False(sessionExpired);
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, LoginFailureReason.InvalidCredentials)]
    [InlineData(HttpStatusCode.Forbidden, LoginFailureReason.ServerError)]
    public async Task Refresh_failure_is_classified_so_only_a_rejected_token_is_cleared(HttpStatusCode status, LoginFailureReason expected)
    {
        var cloud = new FakeCloud().OnJson("POST", "/api/auth/refresh", """{"detail":"nope"}""", status);

        var result = await new AuthClient(cloud.Client(null)).RefreshTokenAsync("stored-token");

        Assert.False(result.Success);
        Assert.Equal(expected, result.Reason);
        Assert.Equal("Bearer stored-token", Assert.Single(cloud.Requests).Authorization);
    }

    [Fact]
    public async Task Reset_password_mismatch_is_refused_without_a_request()
    {
        var cloud = new FakeCloud();

        var result = await new AuthClient(cloud.Client(null)).ResetPasswordAsync("t", "one", "two");

        Assert.False(result.Success);
        Assert.Equal("Passwords do not match", result.ErrorMessage);
        Assert.Empty(cloud.Requests);
    }
}
