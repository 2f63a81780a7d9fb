/*
 * Masks secrets in request definitions, test packages and captured responses. An instance holds
 * known secret values in several encodings, and Text replaces each one wherever it occurs. Body,
 * Url, Request, Package and Response also mask values by field name through IsSensitive. The
 * static Secrets and BodySecrets methods collect values that need masking from a request
 * definition or JSON body. Binary content is decoded as base64 UTF-8 and replaced as a whole if it
 * holds a known secret or a sensitive JSON field.
 */
using E2ETester.Core;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace E2ETester.Application;

public sealed class Redaction
{
    public const string Mask = "[REDACTED]";
    static readonly string[] SensitiveNames = ["authorization", "proxy-authorization", "cookie", "set-cookie", "password", "passwd", "secret", "token", "api-key", "apikey", "api_key", "access_token", "refresh_token", "id_token", "client_secret"];
    readonly string[] secrets;
    /// <summary>
    /// Each secret is also stored URI-escaped, form-encoded and JSON-escaped, with the serializer's
    /// surrounding quotes sliced off. Empty values are dropped because string.Replace throws on an
    /// empty old value. Longest-first order matters: with "abc" and "abcdef", replacing "abc" first
    /// would leave "[REDACTED]def", and the longer secret would never match.
    /// </summary>
    public Redaction(IEnumerable<string> values) => secrets = values
        .Where(s => !string.IsNullOrEmpty(s) && s != Mask)
        .SelectMany(s => new[] { s, Uri.EscapeDataString(s), WebUtility.UrlEncode(s), JsonSerializer.Serialize(s)[1..^1] })
        .Distinct()
        .OrderByDescending(s => s.Length)
        .ToArray();
    /// <summary>
    /// This is a case-insensitive substring test, so "X-Auth-Token" and "userPassword" both count
    /// as sensitive.
    /// </summary>
    public static bool IsSensitive(string name) => SensitiveNames.Any(s => name.Contains(s, StringComparison.OrdinalIgnoreCase));
    public string Text(string value)
    {
        foreach (string secret in secrets) value = value.Replace(secret, Mask, StringComparison.Ordinal);
        return value;
    }
    public string Body(string body)
    {
        try
        {
            // Re-serializing with PackageJson.Options can change the body's formatting. A literal
            // "null" body parses to null and falls back to the original text. Non-JSON input gets
            // only literal secret replacement.
            JsonNode? node = JsonNode.Parse(body);
            Scrub(node);
            return Text(node?.ToJsonString(PackageJson.Options) ?? body);
        }
        catch (JsonException) { return Text(body); }
    }
    void Scrub(JsonNode? node)
    {
        // The object is snapshotted with ToArray because assigning into it during enumeration
        // would break the enumerator. A sensitive key has its whole value replaced, even when that
        // value is an object or array.
        if (node is JsonObject obj)
            foreach (var pair in obj.ToArray())
                if (IsSensitive(pair.Key)) obj[pair.Key] = Mask;
                else Scrub(pair.Value);
        if (node is JsonArray array) foreach (JsonNode? item in array) Scrub(item);
    }
    public string Url(string url) => Text(Regex.Replace(
        Regex.Replace(url, "(?i)(https?://)[^/@\\s]+@", "$1[REDACTED]@"),
        "([?&])([^=&]+)=([^&#]*)",
        m => IsSensitive(Uri.UnescapeDataString(m.Groups[2].Value)) ? $"{m.Groups[1]}{m.Groups[2]}={Mask}" : m.Value));
    public RequestDefinition Request(RequestDefinition request)
    {
        RequestDefinition clone = PackageJson.Clone(request);
        clone.Url = Url(clone.Url); clone.ProxyUrl = Url(clone.ProxyUrl);
        clone.Body = request.BodySensitive ? Mask : Body(clone.Body);
        // A binary body that was not already masked is checked in decoded form, since secrets
        // inside base64 would not match Text.
        if (clone.BodyKind == RequestBodyKind.Binary && clone.Body != Mask) clone.Body = Binary(clone.Body);
        // Masking has this precedence: the whole body is sensitive, then the part is flagged, then
        // the part name is sensitive. Otherwise binary parts get the decoded check and all other
        // parts are scrubbed as bodies.
        foreach (BodyPart part in clone.Parts) part.Value = request.BodySensitive || part.Sensitive || IsSensitive(part.Name) ? Mask : part.Binary ? Binary(part.Value) : Body(part.Value);
        foreach (Field pair in clone.Query.Concat(clone.Headers)) pair.Value = pair.Sensitive || IsSensitive(pair.Name) ? Mask : Text(pair.Value);
        return clone;
    }
    public TestPackage Package(TestPackage package)
    {
        TestPackage clone = PackageJson.Clone(package);
        clone.BaseUrl = Url(clone.BaseUrl);
        foreach (TestCase test in clone.Cases.Concat(clone.GuidedActions ?? []))
        {
            test.Request = Request(test.Request);
            if (test.Preparation is { } plan)
            {
                plan.CaptureRequest = Request(plan.CaptureRequest);
                plan.UpdateRequest = Request(plan.UpdateRequest);
                plan.KeyJson = Text(plan.KeyJson);
                plan.ValueJson = Text(plan.ValueJson);
            }
            test.Instructions = Text(test.Instructions);
            // JsonEquals expectations get the mask as a JSON string literal, so the expectation
            // stays valid JSON.
            test.Assertions = [.. test.Assertions.Select(a => a with { Expected = IsSensitive(a.Selector) ? a.Kind == CheckKind.JsonEquals ? PackageJson.Write(Mask) : Mask : Body(a.Expected) })];
            foreach (DatabaseCheck check in test.DatabaseChecks)
            {
                // A check is masked if its column name is sensitive or its query lists the column
                // in SensitiveColumns. The "!= true" test treats an unknown query as not listing
                // it.
                if (!IsSensitive(check.Column) &&
                    clone.Queries.FirstOrDefault(q => q.Id == check.QueryId)?
                      .SensitiveColumns.Contains(check.Column, StringComparer.OrdinalIgnoreCase) != true) continue;
                check.ExpectedJson = PackageJson.Write(Mask);
            }
        }
        clone.Queries = [.. clone.Queries.Select(q => DatabaseQueries.SafeEvidence(q, new QueryResult(), "").Query)];
        // Round-tripping the whole package through text applies Text to every serialized string,
        // including fields not handled above.
        return PackageJson.Read<TestPackage>(Text(PackageJson.Write(clone)));
    }
    public ResponseSnapshot Response(ResponseSnapshot r) => r with
    {
        SessionSecrets = [],
        Requests = [.. r.Requests.Select(RequestEvidence)],
        Redirects = [.. r.Redirects.Select(h => h with { Url = Url(h.Url), Location = Url(h.Location) })],
        Body = r.BodyEncoding == "base64" ? Binary(r.Body) : Body(r.Body),
        Error = r.Error == null ? null : Text(r.Error),
        Headers = r.Headers.ToDictionary(p => p.Key, p => IsSensitive(p.Key) ? new[] { Mask } : p.Value.Select(Text).ToArray())
    };
    public SentRequest RequestEvidence(SentRequest request) => request with
    {
        Url = Url(request.Url), Body = request.BodyEncoding == "base64" ? Binary(request.Body) : Body(request.Body),
        Headers = request.Headers.ToDictionary(h => h.Key, h => IsSensitive(h.Key) ? new[] { Mask } : h.Value.Select(Text).ToArray())
    };
    public static IEnumerable<string> Secrets(RequestDefinition request) =>
        request.Headers.Concat(request.Query).Where(f => f.Sensitive || IsSensitive(f.Name)).Select(f => f.Value)
        .Concat(request.BodySensitive ? [request.Body] : BodySecrets(request.Body))
        .Concat(request.Parts.Where(p => request.BodySensitive || p.Sensitive || IsSensitive(p.Name)).SelectMany(
            p => p.Binary ? new[] { p.Value, Decode(p.Value) } : [p.Value]))
        .Concat(request.BodySensitive && request.BodyKind == RequestBodyKind.Binary ? [Decode(request.Body)] : [])
        .Concat(Regex.Matches(request.Url, "[?&]([^=&]+)=([^&#]*)").Cast<Match>()
            .Where(m => IsSensitive(Uri.UnescapeDataString(m.Groups[1].Value))).Select(m => Uri.UnescapeDataString(m.Groups[2].Value)));
    /// <summary>
    /// Invalid base64 decodes to "". Binary then finds nothing and leaves the value unchanged.
    /// </summary>
    static string Decode(string value)
    {
        try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
        catch (FormatException) { return ""; }
    }
    string Binary(string value) => value != Mask && (Text(Decode(value)) != Decode(value) || BodySecrets(Decode(value)).Any()) ? Mask : value;
    public static IEnumerable<string> BodySecrets(string body)
    {
        var values = new List<string>();
        // A body that is not JSON yields no secrets.
        try { Collect(JsonNode.Parse(body), values); } catch (JsonException) { }
        return values;
    }
    static void Collect(JsonNode? node, List<string> values)
    {
        if (node is JsonObject obj) foreach (var p in obj)
        {
            // The value under a sensitive key is taken whole and not searched further. Null values
            // are skipped.
            if (IsSensitive(p.Key) && p.Value != null) values.Add(p.Value.ToString());
            else Collect(p.Value, values);
        }
        if (node is JsonArray array) foreach (JsonNode? item in array) Collect(item, values);
    }
}
