using System.Text.Json;
using E2ETester.Core;

namespace E2ETester.Application;

/// <summary>
/// A permission plan gives an identity a permission value that a fresh login shows as a JWT
/// claim. An identity whose unexpired token already carries that value needs no data change.
/// </summary>
public static class PermissionIdentity
{
    public static bool IsPermissionPlan(PreparationPlan plan) => plan.RequireFreshLogin && plan.JwtClaim.Length > 0;

    /// <summary>
    /// The claim is compared as in the fresh-login check: a string claim holds the JSON text of
    /// the value, so "4" matches ValueJson 4. Expiry comes from the exp claim and, when given,
    /// from expiresAt; either in the past means no match.
    /// </summary>
    public static bool Matches(PreparationPlan plan, IdentitySession identity, DateTimeOffset? expiresAt = null)
    {
        if (!IsPermissionPlan(plan) || identity.Kind != AuthKind.Bearer || expiresAt <= DateTimeOffset.UtcNow) return false;
        try
        {
            if (IdentityBindings.Claim(identity, "exp") is { ValueKind: JsonValueKind.Number } exp && exp.TryGetInt64(out var seconds)
                && DateTimeOffset.FromUnixTimeSeconds(seconds) <= DateTimeOffset.UtcNow) return false;
        }
        catch (InvalidOperationException) { }
        try
        {
            var value = IdentityBindings.Claim(identity, plan.JwtClaim);
            return Preparations.Equal(value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText(), plan.ValueJson);
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or JsonException) { return false; }
    }
}
