/*
 * Estimates a bearer token's expiry from its JWT exp claim and falls back to 24 hours after
 * capture.
 */
using E2ETester.Core;
using System.Text.Json;

namespace E2ETester.Application;

public static class TokenLifetime
{
    // This only decodes the JWT claim. It does not validate the token signature.
    public static DateTimeOffset? ExpiresAt(string? token, AuthKind kind, DateTimeOffset capturedAt)
    {
        if (kind != AuthKind.Bearer || string.IsNullOrWhiteSpace(token)) return null;
        try
        {
            // The second dot-separated segment is base64url text, which is converted to standard
            // base64 and padded, so 10 characters gain two '='.
            var part = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            var payload = part.PadRight((part.Length + 3) / 4 * 4, '=');
            using var claims = JsonDocument.Parse(Convert.FromBase64String(payload));
            if (claims.RootElement.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var seconds))
                return DateTimeOffset.FromUnixTimeSeconds(seconds);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or IndexOutOfRangeException or ArgumentOutOfRangeException or InvalidOperationException) { }
        // Reached when no numeric exp claim exists or decoding fails.
        return capturedAt.AddHours(24);
    }
}
