/*
 * Turns {{...}} binding markers in request templates into concrete values taken from a fixture
 * row, a JSON response body, or the saved response of another case's attempt in a run. Resolve
 * handles one complete marker and returns a typed JsonElement. Request clones a template and
 * substitutes markers in the URL, enabled query and header fields, enabled non-binary form parts
 * and string values of a JSON text body. A manual value keyed by the full marker text wins over
 * resolution. Case bindings are rewritten into response bindings against the source attempt's
 * body, and the attempt id used is recorded in the clone's CaptureSources. CaseExpressions and
 * Dependencies scan the same fields to report which cases a request draws on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using E2ETester.Core;

namespace E2ETester.Application;

public static class ValueBindings
{
    /// <summary>
    /// The inner text may not contain braces, so "{{a{{b}}" matches only "{{b}}".
    /// </summary>
    static readonly Regex Marker = new(@"\{\{([^{}]+)\}\}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Strings give their unquoted content and anything else its raw JSON, so "abc" yields abc and
    /// 42 yields 42.
    /// </summary>
    public static string Text(JsonElement value) => value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText();

    public static JsonElement Resolve(string expression, FixtureSelection? fixture, string? responseBody = null, TestRun? run = null,
        Dictionary<string, string>? sources = null, IReadOnlyDictionary<string, string>? selectedAttempts = null)
    {
        var whole = Marker.Match(expression);
        // The match must cover the whole expression, so "{{fixture.id}}x" is rejected.
        if (!whole.Success || whole.Length != expression.Length)
            throw new InvalidDataException("A typed binding must be a complete {{fixture.column}} or {{response./json/pointer}} expression.");
        var name = whole.Groups[1].Value;
        if (name.StartsWith("case.", StringComparison.Ordinal))
        {
            // The search starts after "case.", so "case.create./id" yields source "create" and
            // pointer "/id".
            var split = name.IndexOf('.', 5);
            if (split < 0) throw new InvalidDataException("Use {{case.case-id./json/pointer}}.");
            var sourceId = name[5..split];
            var selected = selectedAttempts?.TryGetValue(sourceId, out var attemptId) == true;
            var source = selected
                ? run?.Attempts.SingleOrDefault(a => a.CaseId == sourceId && a.Id == selectedAttempts![sourceId])
                : run?.Attempts.LastOrDefault(a => a.CaseId == sourceId);
            // When a selection map is given, only the selected attempt may be used. Without one,
            // the case's last attempt is taken and must also pass its verdict.
            if (selectedAttempts is not null && !selected)
                throw new InvalidOperationException($"No saved response can supply '{expression}'. Enter the verified value manually to run without this source case.");
            // Only a completed, untruncated, error-free text response can be read as JSON.
            if (source is not { State: AttemptState.Completed, Response: { Truncated: false, ErrorCode: null, BodyEncoding: "text" } r } ||
                (!selected && Outcomes.ForAttempt(source) != Verdict.Pass))
                throw new InvalidOperationException($"Run source case '{sourceId}' successfully before using its response.");
            // Records which attempt supplied the value so the resolved request can show its
            // source.
            sources?[sourceId] = source.Id;
            // Re-enters Resolve as a response binding on the saved body; a non-JSON body fails in
            // JsonDocument.Parse.
            try { return Resolve("{{response." + name[(split + 1)..] + "}}", null, source.Response.Body); }
            catch (JsonException) { throw new InvalidOperationException($"The saved response for '{sourceId}' is not JSON and cannot supply this value. Choose a response containing the resource ID, find a saved resource, or enter the verified value manually."); }
        }
        if (name.StartsWith("fixture.", StringComparison.Ordinal))
        {
            // The column name is everything after "fixture.", looked up in the selected row.
            if (fixture is null || !fixture.Evidence.Result.Rows[fixture.RowIndex].TryGetValue(name["fixture.".Length..], out var value))
                throw new InvalidOperationException($"Missing fixture value '{name}'. Select a fixture, enter a manual value, or disable the field.");
            return value;
        }
        if (name.StartsWith("response.", StringComparison.Ordinal))
        {
            if (responseBody is null) throw new InvalidOperationException("A complete API response is required for this parameter.");
            using var document = JsonDocument.Parse(responseBody);
            var current = document.RootElement;
            var pointer = name["response.".Length..];
            // An empty pointer returns the whole document root.
            if (pointer.Length > 0 && !pointer.StartsWith('/')) throw new InvalidDataException("Response bindings use JSON Pointer.");
            foreach (var token in pointer.Split('/').Skip(1))
            {
                // "~1" is unescaped before "~0", so "~01" becomes the key "~1" and not "/".
                var key = token.Replace("~1", "/").Replace("~0", "~");
                // Arrays accept only in-range non-negative indexes: "/items/2" needs at least
                // three items.
                if (current.ValueKind == JsonValueKind.Object && current.TryGetProperty(key, out var property)) current = property;
                else if (current.ValueKind == JsonValueKind.Array && int.TryParse(key, out var index) && index >= 0 && index < current.GetArrayLength()) current = current[index];
                else throw new InvalidOperationException($"Missing response value '{pointer}'.");
            }
            // The clone outlives the document disposed at the end of this block.
            return current.Clone();
        }
        throw new InvalidDataException($"Unknown binding '{name}'.");
    }

    public static RequestDefinition Request(RequestDefinition template, FixtureSelection? fixture, TestRun? run = null,
        IReadOnlyDictionary<string, string>? selectedAttempts = null, IReadOnlyDictionary<string, JsonElement>? manualValues = null)
    {
        // All edits go to the clone, so the template keeps its markers for later runs.
        var request = PackageJson.Clone(template);
        // Manual values use the full marker text as their key, for example "{{case.create./id}}".
        JsonElement Resolved(string expression) => manualValues?.TryGetValue(expression, out var manual) == true
            ? manual
            : Resolve(expression, fixture, null, run, request.CaptureSources, selectedAttempts);
        // Markers embedded in text are replaced by their text form, and URL values are
        // percent-escaped.
        string Text(string text, bool url = false) => Marker.Replace(text, match =>
        {
            var value = ValueBindings.Text(Resolved(match.Value));
            return url ? Uri.EscapeDataString(value) : value;
        });
        request.Url = Text(request.Url, true);
        // A leftover "{{" means some marker failed to match the pattern, for example one
        // containing a brace.
        if (request.Url.Contains("{{", StringComparison.Ordinal)) throw new InvalidDataException("An incomplete URL binding could not be resolved.");
        foreach (var field in request.Query.Concat(request.Headers).Where(f => f.Enabled)) field.Value = Text(field.Value);
        if (request.SendBody && request.BodyKind is RequestBodyKind.FormUrlEncoded or RequestBodyKind.Multipart)
            foreach (var part in request.Parts.Where(p => p.Enabled && !p.Binary)) part.Value = Text(part.Value);
        if (request.Query.Concat(request.Headers).Any(f => f.Enabled && f.Value.Contains("{{", StringComparison.Ordinal)))
            throw new InvalidDataException("An incomplete field binding could not be resolved.");
        if (request.SendBody && request.BodyKind == RequestBodyKind.Text && request.Body.Contains("{{", StringComparison.Ordinal))
        {
            if (!request.ContentType.Contains("json", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Body fixture bindings currently require JSON; use a complete binding as a JSON string value.");
            var node = JsonNode.Parse(request.Body);
            JsonNode? Replace(JsonNode? node)
            {
                // A string holding a marker is replaced by the typed value, so "{{fixture.count}}"
                // becomes the number 5 rather than "5". The string must be a complete marker, or
                // Resolve throws.
                if (node is JsonValue value && value.TryGetValue<string>(out var text) && text.Contains("{{", StringComparison.Ordinal))
                    return JsonNode.Parse(Resolved(text).GetRawText());
                // Members are snapshotted with ToArray before reassignment, and each child is
                // deep-cloned because a node that still has a parent cannot be attached elsewhere.
                if (node is JsonObject obj) foreach (var member in obj.ToArray()) obj[member.Key] = Replace(member.Value?.DeepClone());
                if (node is JsonArray array) for (var i = 0; i < array.Count; i++) array[i] = Replace(array[i]?.DeepClone());
                return node;
            }
            // A JSON null body serialises as the text "null".
            request.Body = Replace(node)?.ToJsonString(PackageJson.Options) ?? "null";
        }
        return request;
    }

    /// <summary>
    /// True when any field that Request would rewrite refers to a fixture column.
    /// </summary>
    public static bool RequiresFixture(RequestDefinition request) =>
        request.Query.Concat(request.Headers).Where(f => f.Enabled).Select(f => f.Value).Append(request.Url)
            .Concat(request.SendBody && request.BodyKind == RequestBodyKind.Text ? [request.Body] : [])
            .Concat(request.SendBody && request.BodyKind is RequestBodyKind.FormUrlEncoded or RequestBodyKind.Multipart ? request.Parts.Where(p => p.Enabled && !p.Binary).Select(p => p.Value) : [])
            .Any(v => v.Contains("{{fixture.", StringComparison.Ordinal));

    static IEnumerable<string> BindingValues(RequestDefinition request) =>
        request.Query.Concat(request.Headers).Where(f => f.Enabled).Select(f => f.Value).Append(request.Url)
            .Concat(request.SendBody && request.BodyKind == RequestBodyKind.Text ? [request.Body] : [])
            .Concat(request.SendBody && request.BodyKind is RequestBodyKind.FormUrlEncoded or RequestBodyKind.Multipart ? request.Parts.Where(p => p.Enabled && !p.Binary).Select(p => p.Value) : []);

    /// <summary>
    /// Joins all field values and keeps the distinct markers that read from the given case.
    /// </summary>
    public static IEnumerable<string> CaseExpressions(RequestDefinition request, string caseId) =>
        Marker.Matches(string.Join("\n", BindingValues(request))).Select(m => m.Value)
            .Where(expression => expression.StartsWith("{{case." + caseId + ".", StringComparison.Ordinal))
            .Distinct();

    /// <summary>
    /// Captures the id between "case." and the next dot, once per distinct source case.
    /// </summary>
    public static IEnumerable<string> Dependencies(RequestDefinition request) =>
        Regex.Matches(string.Join("\n", BindingValues(request)), @"\{\{case\.([^.{}]+)\.").Select(m => m.Groups[1].Value).Distinct();
}
