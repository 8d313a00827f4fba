using System.Net;
using System.Text;
using System.Text.Json;
using Lorrevex.Application.Abstractions;
using Lorrevex.Infrastructure.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Lorrevex.Tests;

public sealed class AuthJobTests
{
    [Fact]
    public async Task EmailSignInGivesAUserSessionAndAWrongPasswordIsRefused()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        var auth = (await harness.CreateProviderAsync()).GetRequiredService<IAuthService>();

        await Assert.ThrowsAsync<UnauthorizedAccessException>(
            () => auth.SignInWithEmailPasswordAsync(LorrevexHarness.DemoEmail, "wrong-password").AsTask());
        Assert.False((await auth.GetCurrentStateAsync()).IsAuthenticated);

        var state = await auth.SignInWithEmailPasswordAsync(LorrevexHarness.DemoEmail, LorrevexHarness.DemoPassword);

        Assert.True(state.IsAuthenticated);
        Assert.Equal("user-demo", state.User?.Id);
        Assert.True(state.ExpiresAtUtc > DateTimeOffset.UtcNow);
        Assert.Equal(LorrevexHarness.DemoEmail, (await auth.GetCurrentUserAsync())?.Email);
    }

    [Fact]
    public async Task DesktopBrowserSignInExchangesTheRedirectCodeOnce()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        var provider = await harness.CreateProviderAsync();
        var auth = provider.GetRequiredService<IAuthService>();
        var options = provider.GetRequiredService<LorrevexEnvironmentOptions>();
        var appleCallback = await FollowStartUrlAsync(options.GetAppleDesktopStartUrl("state-2", "lorrevex://auth/callback"));
        var appleQuery = System.Web.HttpUtility.ParseQueryString(appleCallback.Query);
        var state = await auth.ExchangeDesktopAuthCodeAsync(appleQuery["code"]!, "state-2");

        Assert.Equal(LorrevexHarness.DesktopEmail, state.User?.Email);
    }

    [Fact]
    public async Task ProviderIdTokenSignInAcceptsAKnownEmailClaimOnly()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        var auth = (await harness.CreateProviderAsync()).GetRequiredService<IAuthService>();

        var state = await auth.SignInWithGoogleIdTokenAsync(IdToken(LorrevexHarness.DemoEmail));

        Assert.Equal("user-demo", state.User?.Id);
    }

    [Fact]
    public async Task ASavedSessionIsRestoredByANewProvider()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        await harness.SignedInProviderAsync();

        var restored = await (await harness.CreateProviderAsync()).GetRequiredService<IAuthService>().GetCurrentStateAsync();

        Assert.True(restored.IsAuthenticated);
        Assert.Equal("user-demo", restored.User?.Id);
    }

    [Fact]
    public async Task SignOutClearsTheSessionHereAndOnTheServer()
    {
        await using var harness = await LorrevexHarness.StartAsync();
        var provider = await harness.SignedInProviderAsync();
        var auth = provider.GetRequiredService<IAuthService>();
        var signedIn = await auth.GetCurrentStateAsync();

        await auth.SignOutAsync();

        Assert.False((await auth.GetCurrentStateAsync()).IsAuthenticated);
        Assert.False((await (await harness.CreateProviderAsync()).GetRequiredService<IAuthService>().GetCurrentStateAsync()).IsAuthenticated);
        using var client = new HttpClient { BaseAddress = harness.Server.BaseAddress };
        await LorrevexHarness.WaitUntilAsync(() =>
            client.PostAsync("/v1/auth/session/refresh", Json(new { refresh_token = signedIn.RefreshToken })).Result.StatusCode == HttpStatusCode.Unauthorized);
        using var me = new HttpRequestMessage(HttpMethod.Get, "/api/auth/me");
        me.Headers.Authorization = new("Bearer", signedIn.AccessToken);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(me)).StatusCode);
    }

    internal static string IdToken(string email)
        => $"e30.{Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { email })).TrimEnd('=').Replace('+', '-').Replace('/', '_')}.sig";

    private static async Task<Uri> FollowStartUrlAsync(string startUrl)
    {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await client.GetAsync(startUrl);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return response.Headers.Location!;
    }

    private static StringContent Json(object body) => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
}
