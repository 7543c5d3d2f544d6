/*
 * Exercises AuthService and TokenStore against a scripted server: sign-in storing a token pair,
 * RestoreAsync refreshing a nearly expired pair, and the account page replacing tokens through a
 * password-change delegate. Server responses carry an expiry an hour ahead, so stored tokens start
 * out valid. Server error codes are expected to surface as fixed user-facing messages rather than
 * as the server's own message text.
 */
using Calnolin.Client.Services;
using Calnolin.Client.ViewModels;
using Xunit;

namespace Calnolin.Client.Tests;

/// <summary>Sign-in, token refresh and password change (tokens kept in memory: DPAPI is Windows-only).</summary>
public class AuthTests
{
    /// <summary>
    /// The refresh token is the access token with an r- prefix, so a test can tell which pair a
    /// refresh request sent.
    /// </summary>
    private static string Body(string access) =>
        $$$"""{"token":{"access_token":"{{{access}}}","refresh_token":"r-{{{access}}}","expires_at":"{{{DateTimeOffset.UtcNow.AddHours(1):O}}}","user_id":7,"account_id":3,"role":"owner"}}""";

    /// <summary>
    /// Builds a pair directly with a chosen remaining lifetime, without a server round trip.
    /// </summary>
    private static TokenPair Pair(string access, TimeSpan left) => new(access, "r-" + access, DateTimeOffset.UtcNow + left, 7, 3, "owner");

    [Fact]
    public async Task SignInStoresTheTokens()
    {
        // Only the password right succeeds; any other password gets 401 with INVALID_CREDENTIALS.
        using var server = new TestHttpServer(r => r.Body.Contains("\"password\":\"right\"")
            ? new(200, Body("a1"))
            : new(401, """{"code":"INVALID_CREDENTIALS","message":"bad"}"""));
        var auth = new AuthService(server.ApiBase);
        var tokens = new TokenStore();

        tokens.Set(await auth.LoginAsync("u@example.com", "right", default));
        var error = await Assert.ThrowsAsync<AuthRequestException>(() => auth.LoginAsync("u@example.com", "wrong", default));

        Assert.Equal("/api/v1/auth/login", server.Requests[0].PathAndQuery);
        Assert.Equal(("a1", 7UL), (tokens.Current!.AccessToken, tokens.Current.UserId));
        Assert.False(tokens.IsExpired(DateTimeOffset.UtcNow));
        // The message is derived from the error code, not from the server's message text bad.
        Assert.Equal("邮箱或密码不正确", error.Message);
    }

    [Theory]
    [InlineData(200, true, "a2")]
    [InlineData(401, false, null)]
    [InlineData(503, false, "a1")]
    public async Task RestoreRefreshesATokenAboutToExpire(int status, bool restored, string? access)
    {
        // Every status answers the single refresh call: 200 issues a2, and the other statuses fail
        // with INVALID_REFRESH_TOKEN.
        using var server = new TestHttpServer(_ => status == 200 ? new(200, Body("a2")) : new(status, """{"code":"INVALID_REFRESH_TOKEN"}"""));
        var tokens = new TokenStore();
        // Thirty seconds left counts as about to expire, so RestoreAsync refreshes. A 401 clears
        // the stored pair, while a 503 keeps a1 but still reports that nothing was restored.
        tokens.Set(Pair("a1", TimeSpan.FromSeconds(30)));

        Assert.Equal(restored, await new AuthService(server.ApiBase).RestoreAsync(tokens, default));

        Assert.Equal(access, tokens.Current?.AccessToken);
        var request = server.Requests.Single();
        Assert.Equal("/api/v1/auth/refresh", request.PathAndQuery);
        Assert.Contains("\"refresh_token\":\"r-a1\"", request.Body);
    }

    [Fact]
    public async Task PasswordChangeReplacesTheTokens()
    {
        using var server = new TestHttpServer(r => r.Body.Contains("\"current_password\":\"old-pass1\"")
            ? new(200, Body("a3"))
            : new(403, """{"code":"INVALID_CREDENTIALS"}"""));
        var auth = new AuthService(server.ApiBase);
        var tokens = new TokenStore();
        tokens.Set(Pair("a1", TimeSpan.FromHours(1)));
        // As MainViewModel.ChangePasswordAsync hands it to the account page.
        var account = new AccountViewModel(null!, async (current, next) => tokens.Set(await auth.ChangePasswordAsync(current, next, default)), () => tokens.Current is not null);

        // The view model gets a null billing client, because only its password delegate runs; that
        // delegate stores whatever pair ChangePasswordAsync returns.
        account.CurrentPassword = "old-pass1";
        account.NewPassword = account.ConfirmPassword = "new-pass1";
        await account.ChangePasswordCommand.ExecuteAsync(null);
        Assert.Equal(("a3", "密码已修改，本机登录状态已更新。", ""), (tokens.Current!.AccessToken, account.NoticeText, account.CurrentPassword));
        Assert.Equal(("/api/v1/auth/password", """{"current_password":"old-pass1","new_password":"new-pass1"}"""), (server.Requests[0].PathAndQuery, server.Requests[0].Body));

        account.CurrentPassword = "not-mine1";
        account.NewPassword = account.ConfirmPassword = "new-pass2";
        await account.ChangePasswordCommand.ExecuteAsync(null);
        // The server rejects the wrong current password with 403, so the tokens stay a3, the code
        // maps to the sign-in error text, and the typed password is kept.
        Assert.Equal(("a3", "邮箱或密码不正确", "not-mine1"), (tokens.Current!.AccessToken, account.ErrorText, account.CurrentPassword));
    }
}
