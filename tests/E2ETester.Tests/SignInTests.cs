using System.Net;
using System.Net.Sockets;
using E2ETester.Core;
using E2ETester.Infrastructure;
using E2ETester.Stubs;
using Microsoft.IdentityModel.JsonWebTokens;

namespace E2ETester.Tests;

public class SignInTests
{
    static int FreePort() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }

    // Plays the user's browser: opens the authorize address and follows the redirect back.
    static async Task Browser(Uri start, CancellationToken token) { using var browser = new HttpClient(); (await browser.GetAsync(start, token)).EnsureSuccessStatusCode(); }

    static BrowserLoginSettings Settings(StubOidcProvider provider, string expectedSubject = "") =>
        new(provider.Authority, "e2e-desktop", "openid profile api offline_access", $"http://127.0.0.1:{FreePort()}/callback/", expectedSubject, AllowLocalHttp: true);

    [Fact]
    public async Task A_browser_sign_in_gives_a_verified_identity_and_a_bearer_session_that_refreshes()
    {
        // Access tokens of 30 seconds are due for refresh at once.
        using var provider = new StubOidcProvider(FreePort(), "e2e-desktop", "alice", "Alice Tester", TimeSpan.FromSeconds(30));
        var session = await BrowserTokenSession.LoginAsync(Settings(provider, "alice"), Browser, default);
        Assert.Equal(("alice", "Alice Tester", provider.Authority, "validated_oidc_id_token"), (session.Identity.Subject, session.Identity.DisplayName, session.Identity.Issuer, session.Identity.Source));
        Assert.False(session.RequiresLogin);

        var first = await session.GetIdentityAsync("web-user", automaticRefresh: false);
        Assert.Equal(("web-user", AuthKind.Bearer, "alice"), (first.Alias, first.Kind, first.Verified!.Subject));
        Assert.Equal("alice", new JsonWebToken(first.Secret).Subject);
        var refreshed = await session.GetIdentityAsync("web-user");
        Assert.NotEqual(first.Secret, refreshed.Secret);
        Assert.Equal("alice", new JsonWebToken(refreshed.Secret).Subject);

        // A refresh that now answers for another account ends the session.
        provider.Subject = "mallory";
        await Assert.ThrowsAsync<InvalidOperationException>(() => session.GetIdentityAsync("web-user"));
        Assert.True(session.RequiresLogin);
    }

    [Fact]
    public async Task A_wrong_subject_and_a_plain_http_authority_are_refused()
    {
        using var provider = new StubOidcProvider(FreePort(), "e2e-desktop", "bob", "Bob", TimeSpan.FromHours(1));
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => BrowserTokenSession.LoginAsync(Settings(provider, "alice"), Browser, default));
        Assert.Contains("'bob', not the expected 'alice'", wrong.Message);
        var http = await Assert.ThrowsAsync<InvalidOperationException>(() => BrowserTokenSession.LoginAsync(Settings(provider) with { AllowLocalHttp = false }, Browser, default));
        Assert.Contains("HTTPS authority", http.Message);
        Assert.Throws<InvalidOperationException>(() => BrowserTokenSession.Validate(Settings(provider) with { Authority = "http://idp.example.test", AllowLocalHttp = true }));
        Assert.Throws<InvalidOperationException>(() => BrowserTokenSession.Validate(Settings(provider) with { RedirectUri = "https://app.example.test/callback" }));
    }
}
