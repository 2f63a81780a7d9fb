using System.Text.Json;
using E2ETester.Core;

namespace E2ETester.Application;

public static partial class IdentityBindings
{
    /// <summary>
    /// Reads one claim from the session token's JWT payload. The signature is not checked: the
    /// claim only selects test data and roles. A token that is not a JWT, or lacks the claim,
    /// throws InvalidOperationException, which ApplicabilityAsync reports as an issue.
    /// </summary>
    internal static JsonElement Claim(IdentitySession session, string claim)
    {
        try
        {
            // base64url to base64 with padding restored, as in TokenLifetime.
            var part = session.Secret.Split('.')[1].Replace('-', '+').Replace('_', '/');
            using var payload = JsonDocument.Parse(Convert.FromBase64String(part.PadRight((part.Length + 3) / 4 * 4, '=')));
            if (payload.RootElement.ValueKind == JsonValueKind.Object && payload.RootElement.TryGetProperty(claim, out var value)) return value.Clone();
        }
        catch (Exception ex) when (ex is FormatException or JsonException or IndexOutOfRangeException) { }
        throw new InvalidOperationException($"Identity '{session.Alias}' has no JWT claim '{claim}'. Sign in for this identity with a token that carries it.");
    }
}
