/*
 * Picks earlier attempts in a test run whose saved responses can supply the values a request's
 * bindings depend on, then resolves the request against them. Candidates keeps completed attempts
 * with complete text bodies, in reverse list order. Defaults chooses one attempt per dependency,
 * preferring a 2xx response. Resolve uses a given selection, or those defaults, and throws when
 * any dependency has no attempt.
 */
using System.IO;
using E2ETester.Core;

namespace E2ETester.Application;

public static class GuidedActionBindings
{
    /// <summary>
    /// With a request given, an attempt is kept only if it actually resolves every expression that
    /// request has for that case.
    /// </summary>
    public static IEnumerable<Attempt> Candidates(TestRun? run, string caseId, RequestDefinition? request = null) => (run?.Attempts ?? [])
        .Where(a => a.CaseId == caseId && a is { State: AttemptState.Completed, Response: { Truncated: false, ErrorCode: null, BodyEncoding: "text" } } && (request is null || SuppliesValues(request, run!, a)))
        .Reverse();

    /// <summary>
    /// A case with no usable attempt is left out, which makes Resolve throw for it.
    /// </summary>
    public static Dictionary<string, string> Defaults(RequestDefinition request, TestRun run) => ValueBindings.Dependencies(request)
        .Distinct()
        .Select(id => (id, attempt: Candidates(run, id, request).FirstOrDefault(a => a.Response.StatusCode is >= 200 and < 300) ?? Candidates(run, id, request).FirstOrDefault()))
        .Where(x => x.attempt is not null)
        .ToDictionary(x => x.id, x => x.attempt!.Id);

    static bool SuppliesValues(RequestDefinition request, TestRun run, Attempt attempt)
    {
        try
        {
            // Trial resolution uses only this attempt; the listed exceptions mean it cannot supply
            // the values, and any other exception propagates.
            var scope = new Dictionary<string, string> { [attempt.CaseId] = attempt.Id };
            foreach (var expression in ValueBindings.CaseExpressions(request, attempt.CaseId)) ValueBindings.Resolve(expression, null, run: run, selectedAttempts: scope);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or System.Text.Json.JsonException) { return false; }
    }

    public static RequestDefinition Resolve(RequestDefinition request, TestRun run, IReadOnlyDictionary<string, string>? selected = null)
    {
        // A caller's selection is used as given and is not merged with the defaults.
        selected ??= Defaults(request, run);
        foreach (var id in ValueBindings.Dependencies(request)) if (!selected.ContainsKey(id)) throw new InvalidOperationException($"No saved response containing the required resource values was found for '{id}'. Use Find saved resource, choose another run, or enter the verified target manually.");
        return ValueBindings.Request(request, null, run: run, selectedAttempts: selected);
    }
}
