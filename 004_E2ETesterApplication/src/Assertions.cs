/*
 * Turns one captured HTTP response into a pass, fail or inconclusive result for each assertion.
 * The public Evaluate sends every assertion through the private Evaluate. That method first sets
 * aside responses it cannot judge: no status at all, or a binary or incomplete body when the kind
 * reads the body. It then picks the comparison by kind. JSON kinds walk the selector through
 * ValueOf, and header kinds look up names case-insensitively through Header. A JsonException
 * thrown anywhere inside the try becomes a Fail reading "Invalid JSON".
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using E2ETester.Core;

namespace E2ETester.Application;

public static class Assertions
{
    /// <summary>
    /// Results come back in input order, and every assertion is judged on its own against the same
    /// snapshot.
    /// </summary>
    public static List<CheckResult> Evaluate(IEnumerable<Assertion> assertions, ResponseSnapshot response) => [.. assertions.Select(a => Evaluate(a, response))];

    private static CheckResult Evaluate(Assertion a, ResponseSnapshot r)
    {
        CheckResult Result(Verdict verdict, string actual, string message) => new(a.Id, a.Required, verdict, a.Expected, actual, message);
        // A null status code marks a missing response, so every kind is inconclusive here, Status
        // included, before any body check runs.
        if (r.StatusCode is null) return Result(Verdict.Inconclusive, "No response", "No HTTP response was available.");
        var bodyRequired = a.Kind is CheckKind.BodyContains or CheckKind.JsonEquals or CheckKind.JsonExists or CheckKind.JsonGreaterThan or CheckKind.JsonLessThan or CheckKind.JsonArrayCount or CheckKind.BodyNotEmpty or CheckKind.JsonSchema;
        // Only body-reading kinds stop here, so Status, StatusIn, DurationLessThan and the header
        // kinds still run on a binary or truncated response.
        if (r.BodyEncoding != "text" && bodyRequired) return Result(Verdict.Inconclusive, "Binary body", "Text checks cannot evaluate a binary response.");
        if (bodyRequired && (r.Truncated || r.ErrorCode is not null)) return Result(Verdict.Inconclusive, "Incomplete body", "The full response body was not captured.");
        try
        {
            // Schema validation returns its own message, and the result stores that message as the
            // actual value.
            if (a.Kind == CheckKind.JsonSchema) { var (schemaOk, schemaMessage) = SchemaChecks.Evaluate(a.Expected, r.Body); return Result(schemaOk ? Verdict.Pass : Verdict.Fail, schemaMessage, "JSON Schema response validation"); }
            (string actual, bool ok)? outcome = a.Kind switch
            {
                CheckKind.Status => (r.StatusCode.ToString()!, r.StatusCode.ToString() == a.Expected),
                CheckKind.StatusIn => (r.StatusCode.ToString()!, JsonDocument.Parse(a.Expected).RootElement.EnumerateArray().Any(s => s.GetInt32() == r.StatusCode)),
                CheckKind.DurationLessThan => (r.DurationMs.ToString(CultureInfo.InvariantCulture), r.DurationMs < long.Parse(a.Expected, CultureInfo.InvariantCulture)),
                CheckKind.HeaderExists => (r.Headers.Keys.Any(h => h.Equals(a.Selector, StringComparison.OrdinalIgnoreCase)) ? "present" : "<missing>", r.Headers.Keys.Any(h => h.Equals(a.Selector, StringComparison.OrdinalIgnoreCase))),
                CheckKind.BodyNotEmpty => (r.Body, !string.IsNullOrWhiteSpace(r.Body)),
                CheckKind.BodyContains => (r.Body, r.Body.Contains(a.Expected, StringComparison.Ordinal)),
                CheckKind.HeaderEquals => (Header(r, a.Selector), Header(r, a.Selector) == a.Expected),
                CheckKind.JsonEquals or CheckKind.JsonExists or CheckKind.JsonArrayCount or CheckKind.JsonGreaterThan or CheckKind.JsonLessThan => ValueOf(r.Body, a),
                _ => null
            };
            // A null outcome comes either from ValueOf, when the selector path is not in the body
            // (Fail), or from the default arm for kinds not listed (Inconclusive).
            if (outcome is null) return a.Kind is CheckKind.JsonEquals or CheckKind.JsonExists or CheckKind.JsonArrayCount or CheckKind.JsonGreaterThan or CheckKind.JsonLessThan
                ? Result(Verdict.Fail, "<missing>", $"JSON path {a.Selector} was not found.")
                : Result(Verdict.Inconclusive, "Unsupported", "Unsupported assertion.");
            var (actual, ok) = outcome.Value;
            // For example, HeaderEquals with selector Content-Type builds "HeaderEquals
            // Content-Type: matched"; with an empty selector only the kind name appears.
            return Result(ok ? Verdict.Pass : Verdict.Fail, actual, $"{a.Kind}{(a.Selector.Length > 0 ? " " + a.Selector : "")}: {(ok ? "matched" : "did not match")}");
        }
        catch (JsonException) { return Result(Verdict.Fail, "Invalid JSON", "The response was not valid JSON."); }
    }

    /// <summary>
    /// Repeated header values are joined with ", ". An absent header yields "&lt;missing&gt;", and
    /// that string is compared against Expected like any other.
    /// </summary>
    static string Header(ResponseSnapshot r, string name) => r.Headers.FirstOrDefault(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value is { } values ? string.Join(", ", values) : "<missing>";

    static (string actual, bool ok)? ValueOf(string body, Assertion a)
    {
        using var doc = JsonDocument.Parse(body);
        var value = doc.RootElement;
        // The first segment is skipped, so "/items/0/id" walks items, 0 and id, and an empty
        // selector leaves the root document as the value.
        foreach (var part in a.Selector.Split('/').Skip(1))
        {
            // Replacing "~1" before "~0" makes "~01" decode to "~1" rather than "/".
            var name = part.Replace("~1", "/").Replace("~0", "~");
            // An array index must parse as an int from 0 to length−1; anything else, or a missing
            // property, returns null as "not found".
            if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var next)) value = next;
            else if (value.ValueKind == JsonValueKind.Array && int.TryParse(name, out var idx) && idx >= 0 && idx < value.GetArrayLength()) value = value[idx];
            else return null;
        }
        var text = value.GetRawText();
        // JsonExists passes once the path is found. For the ordered kinds, a non-number value
        // gives false, so the result is Fail rather than Inconclusive. The default arm
        // (JsonEquals) compares parsed JSON, so whitespace does not matter, and Expected must
        // itself be JSON. A string must be written as "\"abc\"", and invalid Expected text throws
        // JsonException, which ends in the "Invalid JSON" fail.
        var ok = a.Kind switch
        {
            CheckKind.JsonExists => true,
            CheckKind.JsonArrayCount => value.ValueKind == JsonValueKind.Array && value.GetArrayLength() == int.Parse(a.Expected, CultureInfo.InvariantCulture),
            _ when a.Kind is CheckKind.JsonGreaterThan or CheckKind.JsonLessThan => decimal.Parse(a.Expected, CultureInfo.InvariantCulture) is var limit && value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number) && (a.Kind == CheckKind.JsonGreaterThan ? number > limit : number < limit),
            _ => JsonNode.DeepEquals(JsonNode.Parse(text), JsonNode.Parse(a.Expected))
        };
        // For JsonArrayCount the actual value is the array length, for example "3", or "not an
        // array"; other kinds report the raw JSON text at the path.
        return ((a.Kind is CheckKind.JsonArrayCount ? value.ValueKind == JsonValueKind.Array ? value.GetArrayLength().ToString(CultureInfo.InvariantCulture) : "not an array" : text), ok);
    }
}
