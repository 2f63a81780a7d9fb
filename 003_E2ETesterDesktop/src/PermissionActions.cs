using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Desktop;

/// <summary>The Guided Actions catalog of a package.</summary>
public static class PermissionActions
{
    /// <summary>
    /// The package's own guided actions, then one permission action for each distinct permission
    /// plan its cases use, so a role can be prepared outside the case that needs it.
    /// </summary>
    public static IReadOnlyList<TestCase> ForPackage(TestPackage package) =>
    [
        .. package.GuidedActions ?? [],
        .. package.Cases
            .Where(c => c.Preparation is { } plan && PermissionIdentity.IsPermissionPlan(plan))
            .DistinctBy(c => PackageJson.Write(c.Preparation))
            .Select(c => new TestCase
            {
                Id = "permissions-" + c.Id, Title = "Permissions for " + c.Title,
                Instructions = $"Give identity '{c.Request.IdentityRef}' the permissions that '{c.Title}' needs ({c.Preparation!.JwtClaim} = {c.Preparation.ValueJson}), then sign in again for a new JWT.",
                Request = new RequestDefinition { IdentityRef = c.Request.IdentityRef },
                Preparation = PackageJson.Clone(c.Preparation)
            })
    ];
}
