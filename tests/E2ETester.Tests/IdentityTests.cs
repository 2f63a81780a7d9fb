using System.Text;
using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Tests;

public class IdentityTests
{
    internal static string Jwt(string payload) => "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";
    static readonly long Later = DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds();

    [Fact]
    public async Task Claim_conditions_and_key_bindings_read_the_identity_token()
    {
        var sessions = new Dictionary<string, IdentitySession>
        {
            ["admin"] = new("admin", AuthKind.Bearer, Jwt($$"""{"sub":"u-1","tenant":"t1","exp":{{Later}}}""")),
            ["plain"] = new("plain", AuthKind.Bearer, "opaque-token")
        };
        Task<IdentitySession> Lookup(string alias) => Task.FromResult(sessions[alias]);
        var test = new TestCase { AppliesWhen = [new("admin", "tenant", "\"t1\""), new("admin", "tenant", "\"t2\"", "Second tenant"), new("plain", "tenant", "\"t1\"")] };
        var issues = await IdentityBindings.ApplicabilityAsync(test, Lookup);
        Assert.Equal(2, issues.Count);
        Assert.StartsWith("Second tenant · admin.tenant: expected \"t2\"", issues[0]);
        Assert.Contains("'plain' has no JWT claim 'tenant'", issues[1]);

        var plan = new PreparationPlan { Table = "users", KeyJson = "\"{{identity.admin.sub}}\"" };
        Assert.Equal("\"u-1\"", (await IdentityBindings.ResolveAsync(plan, Lookup)).KeyJson);
        Assert.Equal(["none", "admin"], IdentityBindings.References(new TestCase { Preparation = plan }));
        IdentityBindings.Rename(test, "admin", "owner");
        Assert.All(test.AppliesWhen!.Take(2), c => Assert.Equal("owner", c.IdentityRef));
    }

    [Fact]
    public async Task A_permission_identity_must_be_the_same_account_and_carry_an_unexpired_claim()
    {
        var plan = new PreparationPlan { Table = "accounts", KeyJson = "\"{{identity.user.sub}}\"", ValueJson = "4", RequireFreshLogin = true, JwtClaim = "permissions" };
        Assert.True(PermissionIdentity.IsPermissionPlan(plan));
        var user = new IdentitySession("user", AuthKind.Bearer, Jwt($$"""{"sub":"u-1","permissions":15,"exp":{{Later}}}"""));
        var admin = new IdentitySession("admin", AuthKind.Bearer, Jwt($$"""{"sub":"u-1","permissions":"4","exp":{{Later}}}"""));
        var other = new IdentitySession("other", AuthKind.Bearer, Jwt("""{"sub":"u-2","permissions":4}"""));
        var expired = new IdentitySession("admin", AuthKind.Bearer, Jwt($$"""{"sub":"u-1","permissions":4,"exp":{{DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds()}}}"""));
        Task<IdentitySession> Lookup(string alias) => Task.FromResult(user);

        Assert.True(PermissionIdentity.Matches(plan, admin));
        Assert.False(PermissionIdentity.Matches(plan, user));
        Assert.False(PermissionIdentity.Matches(plan, expired));
        Assert.False(PermissionIdentity.Matches(plan, admin, DateTimeOffset.UtcNow.AddSeconds(-1)));
        Assert.False(PermissionIdentity.Matches(plan with { RequireFreshLogin = false }, admin));
        await IdentityBindings.CheckSameAccountAsync(plan, admin, Lookup);
        await Assert.ThrowsAsync<InvalidOperationException>(() => IdentityBindings.CheckSameAccountAsync(plan, other, Lookup));
    }

    [Fact]
    public void Token_lifetime_and_swagger_capture_rules()
    {
        var captured = DateTimeOffset.UtcNow;
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(Later), TokenLifetime.ExpiresAt(Jwt($$"""{"exp":{{Later}}}"""), AuthKind.Bearer, captured));
        Assert.Equal(captured.AddHours(24), TokenLifetime.ExpiresAt("opaque", AuthKind.Bearer, captured));
        Assert.Null(TokenLifetime.ExpiresAt("opaque", AuthKind.ApiToken, captured));

        var swagger = SwaggerTokenCapture.ValidateAddress("https://api.test/swagger/");
        Assert.Equal("abc.def", SwaggerTokenCapture.FromAuthorization(swagger, "https://api.test/orders", "Bearer abc.def"));
        Assert.Null(SwaggerTokenCapture.FromAuthorization(swagger, "https://evil.test/orders", "Bearer abc.def"));
        Assert.Null(SwaggerTokenCapture.FromAuthorization(swagger, "https://api.test/orders", "Basic abc"));
        Assert.Null(SwaggerTokenCapture.FromAuthorization(swagger, "https://api.test/orders", "Bearer a b"));
        SwaggerTokenCapture.ValidateAddress("http://127.0.0.1:5000/swagger/");
        Assert.Throws<InvalidDataException>(() => SwaggerTokenCapture.ValidateAddress("http://api.test/swagger/"));
        Assert.Throws<InvalidDataException>(() => SwaggerTokenCapture.ValidateAddress("https://api.test/swagger/?x=1"));
    }
}
