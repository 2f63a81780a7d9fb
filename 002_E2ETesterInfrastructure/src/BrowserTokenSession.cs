using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Duende.IdentityModel.OidcClient.Results;
using E2ETester.Core;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace E2ETester.Infrastructure;

/// <summary>
/// An OIDC sign-in in the user's browser: authorization code with PKCE, the answer taken on a
/// loopback listener at the redirect URI. The protocol work is OidcClient's; this class validates
/// the signed ID token, keeps the tokens and hands out Bearer sessions, refreshing them when
/// allowed. Passwords never pass through the program.
/// </summary>
public sealed class BrowserTokenSession
{
    readonly OidcClient client;
    string accessToken, refreshToken;
    bool failed;

    BrowserTokenSession(OidcClient client, LoginResult login, VerifiedIdentity identity)
    {
        this.client = client;
        accessToken = login.AccessToken;
        refreshToken = login.RefreshToken ?? "";
        Identity = identity;
    }

    /// <summary>
    /// Taken from the validated ID token; ExpiresAt is when the current access token expires.
    /// </summary>
    public VerifiedIdentity Identity { get; private set; }

    /// <summary>
    /// True once a refresh failed, or when the access token expired with no refresh token left.
    /// </summary>
    public bool RequiresLogin => failed || Identity.ExpiresAt <= DateTimeOffset.UtcNow && refreshToken.Length == 0;

    public static void Validate(BrowserLoginSettings settings)
    {
        if (!Uri.TryCreate(settings.Authority, UriKind.Absolute, out var authority) || authority.UserInfo.Length > 0
            || !(authority.Scheme == "https" || authority.Scheme == "http" && settings.AllowLocalHttp && authority.IsLoopback))
            throw new InvalidOperationException("Use an HTTPS authority. Plain HTTP is allowed only for a loopback development provider with local HTTP enabled.");
        if (!Uri.TryCreate(settings.RedirectUri, UriKind.Absolute, out var redirect) || redirect.Scheme != "http" || !redirect.IsLoopback || redirect.IsDefaultPort)
            throw new InvalidOperationException("Use a loopback redirect URI with a port, such as http://127.0.0.1:7890/callback/.");
        if (string.IsNullOrWhiteSpace(settings.ClientId) || !settings.Scope.Split(' ').Contains("openid"))
            throw new InvalidOperationException("Enter the client ID and a scope that includes openid.");
    }

    /// <summary>
    /// Opens the authorize address with openBrowser, or with the system browser when it is null,
    /// and waits for the provider to redirect back.
    /// </summary>
    public static async Task<BrowserTokenSession> LoginAsync(BrowserLoginSettings settings, Func<Uri, CancellationToken, Task>? openBrowser, CancellationToken token)
    {
        Validate(settings);
        var options = new OidcClientOptions
        {
            Authority = settings.Authority, ClientId = settings.ClientId, Scope = settings.Scope, RedirectUri = settings.RedirectUri,
            Browser = new LoopbackBrowser(openBrowser), LoadProfile = false, IdentityTokenValidator = new SignedIdentityTokenValidator()
        };
        options.Policy.Discovery.RequireHttps = !settings.AllowLocalHttp;
        options.Policy.Discovery.AllowHttpOnLoopback = settings.AllowLocalHttp;
        var client = new OidcClient(options);
        var login = await client.LoginAsync(new LoginRequest(), token);
        if (login.IsError) throw new InvalidOperationException($"Sign-in did not complete: {login.Error}. {login.ErrorDescription}".TrimEnd(' ', '.') + ".");
        var identity = Verified(login.User, login.AccessTokenExpiration, client.Options.ProviderInformation.IssuerName);
        if (settings.ExpectedSubject.Length > 0 && identity.Subject != settings.ExpectedSubject)
            throw new InvalidOperationException($"The provider signed in subject '{identity.Subject}', not the expected '{settings.ExpectedSubject}'. Sign in as the intended account.");
        return new BrowserTokenSession(client, login, identity);
    }

    static VerifiedIdentity Verified(ClaimsPrincipal user, DateTimeOffset expiresAt, string issuer)
    {
        string? Claim(string type) => user.FindFirst(type)?.Value;
        var subject = Claim("sub") ?? throw new InvalidOperationException("The ID token has no subject.");
        return new VerifiedIdentity(Claim("iss") ?? issuer, subject, Claim("name") ?? Claim("preferred_username") ?? Claim("email") ?? subject, expiresAt);
    }

    /// <summary>
    /// A Bearer session with the current access token. One that expires within a minute is
    /// refreshed first when automaticRefresh allows it; otherwise a new login is needed.
    /// </summary>
    public async Task<IdentitySession> GetIdentityAsync(string alias, bool automaticRefresh = true, CancellationToken token = default)
    {
        if (failed) throw new InvalidOperationException("The browser sign-in is no longer usable. Sign in again.");
        if (Identity.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(1))
        {
            if (!automaticRefresh || refreshToken.Length == 0)
            {
                if (Identity.ExpiresAt > DateTimeOffset.UtcNow) return Session(alias);
                throw new InvalidOperationException("The browser sign-in has expired. Sign in again.");
            }
            var refreshed = await client.RefreshTokenAsync(refreshToken, cancellationToken: token);
            if (refreshed.IsError) { failed = true; throw new InvalidOperationException("The sign-in could not be refreshed. Sign in again."); }
            // A refreshed ID token, when the provider sends one, must name the same subject.
            if (refreshed.IdentityToken is { Length: > 0 } idToken && new JsonWebToken(idToken).Subject != Identity.Subject)
            { failed = true; throw new InvalidOperationException("The refreshed sign-in belongs to another subject. Sign in again."); }
            accessToken = refreshed.AccessToken;
            if (refreshed.RefreshToken is { Length: > 0 } rotated) refreshToken = rotated;
            Identity = Identity with { ExpiresAt = refreshed.AccessTokenExpiration };
        }
        return Session(alias);
    }

    IdentitySession Session(string alias) => new(alias, AuthKind.Bearer, accessToken, Verified: Identity);

    /// <summary>
    /// Accepts only ID tokens signed with RS256 by a key of the provider's JWKS, issued by the
    /// discovered issuer for this client and not expired.
    /// </summary>
    sealed class SignedIdentityTokenValidator : IIdentityTokenValidator
    {
        public async Task<IdentityTokenValidationResult> ValidateAsync(string identityToken, OidcClientOptions options, CancellationToken cancellationToken = default)
        {
            var keys = new JsonWebKeySet(JsonSerializer.Serialize(options.ProviderInformation.KeySet)).GetSigningKeys();
            var result = await new JsonWebTokenHandler().ValidateTokenAsync(identityToken, new TokenValidationParameters
            {
                ValidIssuer = options.ProviderInformation.IssuerName, ValidAudience = options.ClientId, IssuerSigningKeys = keys,
                ValidAlgorithms = [SecurityAlgorithms.RsaSha256], ClockSkew = options.ClockSkew, RequireExpirationTime = true
            });
            return result.IsValid
                ? new IdentityTokenValidationResult { User = new ClaimsPrincipal(result.ClaimsIdentity), SignatureAlgorithm = SecurityAlgorithms.RsaSha256 }
                : new IdentityTokenValidationResult { Error = "invalid_id_token", ErrorDescription = result.Exception?.Message };
        }
    }

    /// <summary>
    /// Opens the authorize address and answers the one redirect to the loopback URI. A plain TCP
    /// listener needs no URL reservation on Windows.
    /// </summary>
    sealed class LoopbackBrowser(Func<Uri, CancellationToken, Task>? open) : IBrowser
    {
        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            var redirect = new Uri(options.EndUrl);
            var listener = new TcpListener(redirect.HostNameType == UriHostNameType.IPv6 ? IPAddress.IPv6Loopback : IPAddress.Loopback, redirect.Port);
            listener.Start();
            try
            {
                var start = new Uri(options.StartUrl);
                var opening = open is null ? Task.Run(() => Process.Start(new ProcessStartInfo(start.AbsoluteUri) { UseShellExecute = true }), cancellationToken) : open(start, cancellationToken);
                while (true)
                {
                    // A browser that fails to open ends the wait instead of leaving it forever.
                    var accepting = listener.AcceptTcpClientAsync(cancellationToken).AsTask();
                    if (await Task.WhenAny(accepting, opening) != accepting) await opening;
                    using var connection = await accepting;
                    using var stream = connection.GetStream();
                    using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
                    var requestLine = await reader.ReadLineAsync(cancellationToken) ?? "";
                    var target = requestLine.Split(' ') is [_, var path, ..] ? new Uri(redirect, path) : null;
                    var done = target is not null && target.AbsolutePath == redirect.AbsolutePath;
                    var page = done ? "<!doctype html><title>Signed in</title><p>Sign-in finished. Return to E2E Tester; this page can be closed.</p>" : "";
                    var body = Encoding.UTF8.GetBytes(page);
                    await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {(done ? "200 OK" : "404 Not Found")}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n").Concat(body).ToArray(), cancellationToken);
                    if (!done) continue;
                    await opening;
                    return new BrowserResult { ResultType = BrowserResultType.Success, Response = target!.AbsoluteUri };
                }
            }
            catch (OperationCanceledException) { return new BrowserResult { ResultType = BrowserResultType.UserCancel, Error = "Sign-in was cancelled." }; }
            finally { listener.Stop(); }
        }
    }
}
