/*
 * Turns an OpenAPI 3.x or Swagger 2.0 document into one draft test case per operation. Parse
 * passes the text and any extra documents through SpecificationDocument.Bundle, then works out an
 * absolute base URL from the servers list or from host, schemes and basePath. It then walks every
 * path and HTTP method, following local $ref chains with Resolve. For each operation it merges
 * parameters into a RequestDefinition, takes a body from requestBody and adds an assertion for the
 * first 2xx response. Str, Example and JsonExample read string fields and example or default
 * values.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using E2ETester.Core;
namespace E2ETester.Application;
/// <summary>
/// Label joins method, path and title, for example "GET /pets/{id} · Get pet". BaseUrl is the
/// absolute base URI without a trailing slash.
/// </summary>
public sealed record ApiOperation(string Label, string BaseUrl, TestCase Case);
public static class OpenApiImport
{
    public static List<ApiOperation> Parse(string json, string fallbackBaseUrl, IReadOnlyDictionary<string,string>? documents = null)
    {
        // The 5,000,000 limit counts characters of the input string and is checked before any
        // bundling or parsing.
        if (json.Length > 5_000_000) throw new InvalidDataException("OpenAPI document exceeds 5 MB.");
        using var document = JsonDocument.Parse(SpecificationDocument.Bundle(json, documents));
        var root = document.RootElement;
        // Only "#/" pointers are followed. Each visited pointer goes into seen, so a chain such as
        // A to B to A throws instead of looping. A segment that does not exist makes GetProperty
        // throw.
        JsonElement Resolve(JsonElement value)
        {
            var seen = new HashSet<string>();
            while (value.TryGetProperty("$ref", out var reference))
            {
                var path = reference.GetString()!;
                if (!path.StartsWith("#/") || !seen.Add(path)) throw new InvalidDataException("Only non-cyclic local OpenAPI references are supported.");
                value = root;
                // "~1" is unescaped before "~0", so "~01" becomes "~1" and not "/".
                foreach (var part in path[2..].Split('/')) value = value.GetProperty(part.Replace("~1","/").Replace("~0","~"));
            }
            return value;
        }
        // Str returns "" for a missing or non-string field, so a document with neither marker
        // fails the next check.
        var version = Str(root,"openapi"); var swagger = Str(root,"swagger");
        if (!version.StartsWith("3.") && swagger != "2.0") throw new InvalidDataException("Use an OpenAPI 3.x or Swagger 2.0 JSON or YAML document, not the Swagger UI page.");
        var serverUrl = fallbackBaseUrl;
        if (root.TryGetProperty("servers", out var servers) && servers.GetArrayLength() > 0) serverUrl = Str(servers[0],"url");
        else { var host = Str(root,"host"); if (host.Length > 0) { root.TryGetProperty("schemes", out var schemes); var protocol = schemes.ValueKind == JsonValueKind.Array && schemes.GetArrayLength() > 0 ? schemes[0].GetString() : "https"; serverUrl = protocol + "://" + host + Str(root,"basePath"); } }
        // A relative server URL such as "/v1" is resolved against the fallback base URL. A rooted
        // path is tested first, because on Linux it would parse as an absolute file URI.
        if (serverUrl.StartsWith('/') || !Uri.TryCreate(serverUrl, UriKind.Absolute, out var baseUri)) baseUri = new Uri(new Uri(fallbackBaseUrl), serverUrl);
        // The URL is rejected unless its scheme is http or https and it carries no user info.
        if (baseUri.Scheme is not "http" and not "https" || baseUri.UserInfo.Length > 0) throw new InvalidDataException("Review the OpenAPI server URL.");
        var result = new List<ApiOperation>();
        if (!root.TryGetProperty("paths", out var paths)) throw new InvalidDataException("The document has no paths.");
        foreach (var pathEntry in paths.EnumerateObject())
        {
            // Keys that do not start with '/', such as extension keys, are skipped.
            if (!pathEntry.Name.StartsWith('/')) continue;
            var pathNode = Resolve(pathEntry.Value);
            foreach (var methodEntry in pathNode.EnumerateObject())
            {
                // Only these lowercase method keys count as operations. Sibling keys such as
                // "parameters" are skipped, and so is an upper-case "GET".
                if (!new[]{"get","post","put","patch","delete","head","options","trace"}.Contains(methodEntry.Name)) continue;
                var operation = Resolve(methodEntry.Value);
                var req = new RequestDefinition { Method = methodEntry.Name.ToUpperInvariant(), Url = pathEntry.Name };
                var notes = new List<string>{"Imported from OpenAPI. Review path values, authentication, headers, body and expected results before sending. Nothing has run."};
                var parameters = new Dictionary<string, JsonElement>();
                // Parameters are keyed by location and name, and path-level entries are read
                // first. An operation parameter with the same "in" and "name" therefore replaces
                // the inherited one.
                foreach (var source in new[]{pathNode, operation}) if (source.TryGetProperty("parameters", out var ps)) foreach (var raw in ps.EnumerateArray()) { var p = Resolve(raw); parameters[Str(p,"in") + ":" + Str(p,"name")] = p; }
                foreach (var p in parameters.Values)
                {
                    var name = Str(p,"name"); var location = Str(p,"in");
                    var required = p.TryGetProperty("required", out var hasRequired) && hasRequired.ValueKind == JsonValueKind.True;
                    // A Swagger 2.0 parameter without a schema stands in as its own schema, so its
                    // own example and default values are read.
                    var schema = p.TryGetProperty("schema", out var s) ? Resolve(s) : p;
                    var value = Example(p, schema);
                    // A path parameter "{id}" with no example becomes "REPLACE_id". A query or
                    // header field is enabled only when it is required or has a value.
                    if (location == "path") { req.Url = req.Url.Replace("{" + name + "}", Uri.EscapeDataString(value.Length > 0 ? value : "REPLACE_" + name)); notes.Add($"Path parameter {name} must be reviewed."); }
                    else if (location is "query" or "header") (location == "query" ? req.Query : req.Headers).Add(new Field{Name=name,Value=value,Required=required,Enabled=required || value.Length > 0});
                    else if (location == "body") {req.SendBody=true; req.Body = JsonExample(p, schema);}
                    else notes.Add($"Configure {location} parameter {name} manually.");
                }
                if (operation.TryGetProperty("requestBody", out var body))
                {
                    body = Resolve(body);
                    if (body.TryGetProperty("content", out var content))
                    {
                        // Sorting on true-first puts application/json ahead. Because the sort is
                        // stable, the first listed media type is used otherwise.
                        var media = content.EnumerateObject().OrderByDescending(m => m.Name=="application/json").FirstOrDefault();
                        // An empty content object yields a default JsonProperty, whose value is
                        // Undefined; then no body is set.
                        if (media.Value.ValueKind != JsonValueKind.Undefined)
                        {
                            req.ContentType = media.Name; req.SendBody = true;
                            var schema = media.Value.TryGetProperty("schema", out var s) ? Resolve(s) : media.Value;
                            req.Body = JsonExample(media.Value, schema);
                            notes.Add("Body examples are a starting point; complex schemas and serialization styles need manual review.");
                        }
                    }
                }
                var assertions = new List<Assertion>();
                // "default" and "2XX" do not parse as integers. The first numeric code from 200 to
                // 299, in document order, becomes the expected status.
                if (operation.TryGetProperty("responses", out var responses)) { var status = responses.EnumerateObject().Select(p => p.Name).FirstOrDefault(n=>int.TryParse(n,out var c) && c is >=200 and <300); if (status is not null) assertions.Add(new Assertion{Expected=status}); }
                // The title falls back from summary to operationId to the path itself.
                var summary = Str(operation,"summary"); if (summary.Length==0) summary=Str(operation,"operationId"); if (summary.Length==0) summary=pathEntry.Name;
                result.Add(new(req.Method + " " + pathEntry.Name + " · " + summary, baseUri.AbsoluteUri.TrimEnd('/'), new TestCase{Title=summary,Instructions=string.Join("\n",notes),Request=req,Assertions=assertions}));
                // The count is checked after adding, so the 1,001st operation throws.
                if (result.Count > 1000) throw new InvalidDataException("OpenAPI document exceeds 1,000 operations.");
            }
        }
        return result;
    }
    static string Str(JsonElement node,string name)=>node.TryGetProperty(name,out var value)&&value.ValueKind==JsonValueKind.String?value.GetString()!:"";
    /// <summary>
    /// The node is searched before the schema, and example before default. Strings come back
    /// unquoted, while other values such as 5 or true come back as raw JSON text. If nothing is
    /// found the result is "".
    /// </summary>
    static string Example(JsonElement node, JsonElement schema){foreach(var source in new[]{node,schema}){foreach(var name in new[]{"example","default"}){if(source.TryGetProperty(name,out var v))return v.ValueKind==JsonValueKind.String?v.GetString()!:v.GetRawText();}}return "";}
    /// <summary>
    /// The value is always returned as raw JSON, so a string example keeps its quotes. If nothing
    /// is found the body is "{}".
    /// </summary>
    static string JsonExample(JsonElement node, JsonElement schema){foreach(var source in new[]{node,schema}){foreach(var name in new[]{"example","default"}){if(source.TryGetProperty(name,out var v))return v.GetRawText();}}return "{}";}
}
