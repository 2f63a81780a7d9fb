// STAND-IN, NOT A REAL IDENTITY PROVIDER. A small OpenID Connect provider for trying and testing
// browser sign-in (BrowserTokenSession) on this machine: discovery, a JWKS, an authorize endpoint
// that signs in one configured user without asking anything and redirects back with a code, and a
// token endpoint that issues RS256 ID, access and refresh tokens (authorization code with PKCE S256,
// refresh with rotation). It listens on 127.0.0.1 over plain HTTP, keeps everything in memory and
// makes a new signing key at each start.
//
//   dotnet run --project stubs/OidcProvider -- --port 5055 --client e2e-desktop --subject alice --name "Alice Tester"
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace E2ETester.Stubs;

public sealed class StubOidcProvider : IDisposable
{
    readonly HttpListener listener = new();
    readonly RSA key = RSA.Create(2048);
    readonly string keyId = Guid.NewGuid().ToString("N");
    readonly ConcurrentDictionary<string, (string RedirectUri, string Challenge, string? Nonce)> codes = new();
    readonly ConcurrentDictionary<string, string> refreshTokens = new();
    readonly string clientId;
    readonly TimeSpan accessTokenLifetime;

    public string Authority { get; }
    /// <summary>
    /// The user the authorize endpoint signs in; changing it makes later sign-ins another account.
    /// </summary>
    public string Subject { get; set; }
    public string Name { get; set; }

    public StubOidcProvider(int port, string clientId, string subject, string name, TimeSpan accessTokenLifetime)
    {
        (this.clientId, Subject, Name, this.accessTokenLifetime) = (clientId, subject, name, accessTokenLifetime);
        Authority = $"http://127.0.0.1:{port}";
        listener.Prefixes.Add(Authority + "/");
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
            try { await HandleAsync(context.Request, context.Response); }
            catch (Exception ex) { await Json(context.Response, 500, new { error = "server_error", error_description = ex.Message }); }
            finally { context.Response.Close(); }
        }
    }

    async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        switch (request.Url!.AbsolutePath)
        {
            case "/.well-known/openid-configuration":
                await Json(response, 200, new
                {
                    issuer = Authority, authorization_endpoint = Authority + "/authorize", token_endpoint = Authority + "/token", jwks_uri = Authority + "/jwks",
                    response_types_supported = new[] { "code" }, subject_types_supported = new[] { "public" }, id_token_signing_alg_values_supported = new[] { "RS256" },
                    code_challenge_methods_supported = new[] { "S256" }, grant_types_supported = new[] { "authorization_code", "refresh_token" },
                    scopes_supported = new[] { "openid", "profile", "api", "offline_access" }, token_endpoint_auth_methods_supported = new[] { "none" }
                });
                return;
            case "/jwks":
                var parameters = key.ExportParameters(false);
                await Json(response, 200, new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = keyId, n = Base64UrlEncoder.Encode(parameters.Modulus), e = Base64UrlEncoder.Encode(parameters.Exponent) } } });
                return;
            case "/authorize":
                var query = HttpUtility.ParseQueryString(request.Url.Query);
                if (query["client_id"] != clientId || query["response_type"] != "code" || query["code_challenge_method"] != "S256" || string.IsNullOrEmpty(query["code_challenge"])
                    || !Uri.TryCreate(query["redirect_uri"], UriKind.Absolute, out var redirect) || !redirect.IsLoopback)
                { await Json(response, 400, new { error = "invalid_request" }); return; }
                var code = Token();
                codes[code] = (redirect.AbsoluteUri, query["code_challenge"]!, query["nonce"]);
                response.Redirect(redirect.AbsoluteUri + (redirect.Query.Length > 0 ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(query["state"] ?? ""));
                return;
            case "/token" when request.HttpMethod == "POST":
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    await TokenAsync(HttpUtility.ParseQueryString(await reader.ReadToEndAsync()), response);
                return;
            default:
                await Json(response, 404, new { error = "not_found" });
                return;
        }
    }

    async Task TokenAsync(System.Collections.Specialized.NameValueCollection form, HttpListenerResponse response)
    {
        string? nonce = null;
        if (form["client_id"] != clientId) { await Json(response, 401, new { error = "invalid_client" }); return; }
        if (form["grant_type"] == "authorization_code")
        {
            // A code is good once, for the redirect URI and PKCE verifier it was issued to.
            if (!codes.TryRemove(form["code"] ?? "", out var grant) || grant.RedirectUri != form["redirect_uri"]
                || Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"] ?? ""))) != grant.Challenge)
            { await Json(response, 400, new { error = "invalid_grant" }); return; }
            nonce = grant.Nonce;
        }
        else if (form["grant_type"] != "refresh_token" || !refreshTokens.TryRemove(form["refresh_token"] ?? "", out _))
        { await Json(response, 400, new { error = "invalid_grant" }); return; }
        var refresh = Token();
        refreshTokens[refresh] = Subject;
        var identity = new Dictionary<string, object> { ["sub"] = Subject, ["name"] = Name };
        if (nonce is not null) identity["nonce"] = nonce;
        await Json(response, 200, new
        {
            id_token = Sign(clientId, identity, TimeSpan.FromMinutes(5)),
            access_token = Sign("api", new Dictionary<string, object> { ["sub"] = Subject, ["scope"] = "openid profile api", ["client_id"] = clientId, ["jti"] = Token() }, accessTokenLifetime),
            refresh_token = refresh, token_type = "Bearer", expires_in = (int)accessTokenLifetime.TotalSeconds
        });
    }

    string Sign(string audience, Dictionary<string, object> claims, TimeSpan lifetime) => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Issuer = Authority, Audience = audience, Claims = claims, IssuedAt = DateTime.UtcNow, NotBefore = DateTime.UtcNow.AddSeconds(-5), Expires = DateTime.UtcNow.Add(lifetime),
        SigningCredentials = new SigningCredentials(new RsaSecurityKey(key) { KeyId = keyId }, SecurityAlgorithms.RsaSha256)
    });

    static string Token() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));

    static async Task Json(HttpListenerResponse response, int status, object value)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value);
        response.StatusCode = status; response.ContentType = "application/json"; response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }

    public void Dispose() { listener.Stop(); listener.Close(); key.Dispose(); }

    public static void Main(string[] args)
    {
        string Option(string name, string fallback) => args.SkipWhile(a => a != "--" + name).Skip(1).FirstOrDefault() ?? fallback;
        using var provider = new StubOidcProvider(int.Parse(Option("port", "5055")), Option("client", "e2e-desktop"), Option("subject", "alice"), Option("name", "Alice Tester"),
            TimeSpan.FromMinutes(double.Parse(Option("access-minutes", "60"), System.Globalization.CultureInfo.InvariantCulture)));
        Console.WriteLine($"Stand-in OIDC provider at {provider.Authority}, client '{Option("client", "e2e-desktop")}', signing in '{provider.Subject}'. Ctrl+C stops it.");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}
