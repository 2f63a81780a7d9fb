/*
 * Finds, renames and resolves the identity aliases a test case uses in its request, its
 * AppliesWhen conditions and its preparation plan. A preparation key may be the JSON string
 * {{identity.alias.claim}}, which KeyBinding parses. ResolveAsync replaces that key with the
 * claim's value, and Rename rewrites the alias inside it. Sessions come from a caller-supplied
 * lookup delegate, which the account and applicability checks also use.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using E2ETester.Core;

namespace E2ETester.Application;

public static partial class IdentityBindings
{
    /// <summary>
    /// The whole string must match. The alias excludes dots and braces, while the claim excludes
    /// only braces, so {{identity.admin.org.id}} gives alias admin and claim org.id.
    /// </summary>
    private static readonly Regex Binding = new(
        @"^\{\{identity\.([^{}.]+)\.([^{}]+)\}\}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Duplicates are kept. KeyBinding can throw, so a malformed key raises InvalidDataException
    /// while the sequence is being enumerated.
    /// </summary>
    public static IEnumerable<string> References(TestCase test)
    {
        yield return test.Request.IdentityRef;
        foreach (var binding in test.AppliesWhen ?? [])
            yield return binding.IdentityRef;

        if (test.Preparation is { } plan)
        {
            if (KeyBinding(plan) is { } scalar)
                yield return scalar.Alias;
            if (plan.Kind == PreparationKind.ApiValue)
            {
                yield return plan.CaptureRequest.IdentityRef;
                yield return plan.UpdateRequest.IdentityRef;
            }
        }
    }

    public static void Rename(TestCase test, string old, string replacement)
    {
        if (test.Request.IdentityRef == old)
            test.Request.IdentityRef = replacement;

        if (test.AppliesWhen is not null)
            test.AppliesWhen = test.AppliesWhen
                .Select(c => c.IdentityRef == old ? c with { IdentityRef = replacement } : c).ToList();

        if (test.Preparation is not { } plan)
            return;

        if (KeyBinding(plan) is { } key && key.Alias == old)
            plan.KeyJson = JsonSerializer.Serialize($"{{{{identity.{replacement}.{key.Claim}}}}}");
        if (plan.CaptureRequest.IdentityRef == old)
            plan.CaptureRequest.IdentityRef = replacement;
        if (plan.UpdateRequest.IdentityRef == old)
            plan.UpdateRequest.IdentityRef = replacement;
    }

    public static (string Alias, string Claim)? KeyBinding(PreparationPlan plan)
    {
        var element = Preparations.Scalar(plan.KeyJson);
        // Non-string keys and strings without {{ count as literal keys and return null. Any string
        // that contains {{ must be a complete binding, or the method throws.
        if (element.ValueKind != JsonValueKind.String || !element.GetString()!.Contains("{{")) return null;
        var match = Binding.Match(element.GetString()!);
        if (!match.Success)
            throw new InvalidDataException("Use a complete JSON string: {{identity.alias.claim}} for a preparation key.");
        if (plan.Kind != PreparationKind.DatabaseValue)
            throw new InvalidDataException("Identity key bindings apply to database preparations.");
        return (match.Groups[1].Value, match.Groups[2].Value);
    }

    public static async Task<PreparationPlan> ResolveAsync(
        PreparationPlan source, Func<string, Task<IdentitySession>> identity)
    {
        // The clone leaves the caller's plan holding the binding text, so the same source can be
        // resolved again.
        var plan = PackageJson.Clone(source);
        if (KeyBinding(source) is { } binding)
            plan.KeyJson = Claim(await identity(binding.Alias), binding.Claim).GetRawText();
        return plan;
    }

    public static async Task CheckSameAccountAsync(
        PreparationPlan plan, IdentitySession role, Func<string, Task<IdentitySession>> identity)
    {
        if (!PermissionIdentity.IsPermissionPlan(plan))
            return;
        if (KeyBinding(plan) is not { } binding)
            return;
        var owner = await identity(binding.Alias);
        // Compares the same claim from both sessions as JSON. A mismatch means the role is signed
        // in to a different account.
        if (!JsonElement.DeepEquals(Claim(owner, binding.Claim), Claim(role, binding.Claim)))
            throw new InvalidOperationException(
                $"Identity '{role.Alias}' belongs to a different account than '{binding.Alias}' ({binding.Claim}). Sign in as the intended account for this role.");
    }

    public static async Task<List<string>> ApplicabilityAsync(
        TestCase test, Func<string, Task<IdentitySession>> identity)
    {
        var issues = new List<string>();
        foreach (var condition in test.AppliesWhen ?? [])
        {
            try
            {
                var actual = Claim(await identity(condition.IdentityRef), condition.Claim);
                var expected = Preparations.Scalar(condition.ExpectedJson);
                if (!JsonElement.DeepEquals(actual, expected))
                    issues.Add($"{condition.Description} · {condition.IdentityRef}.{condition.Claim}: expected {condition.ExpectedJson}, actual {actual.GetRawText()}.");
            }
            catch (InvalidOperationException exception)
            {
                // Failures of this exception type become issues and the loop continues with the
                // next condition. Other exceptions still propagate.
                issues.Add(exception.Message);
            }
        }
        // An empty list means every condition matched, which includes the case of no conditions.
        return issues;
    }
}
