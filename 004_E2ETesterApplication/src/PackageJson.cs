using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using E2ETester.Core;

namespace E2ETester.Application;

/// <summary>
/// The one JSON policy of the product: package files, stored runs, evidence, clones and hashes.
/// Output is deterministic, because Write is hashed for package, query and plan comparisons.
/// </summary>
public static class PackageJson
{
    /// <summary>
    /// Enums are written as numbers, so their declaration order is part of the file format (see
    /// CheckKind). Reading ignores the case of property names.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = true
    };

    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json, Options) ?? throw new InvalidDataException("The JSON document is empty.");

    /// <summary>
    /// A deep copy through the same serialization, so a clone never shares lists with its source.
    /// </summary>
    public static T Clone<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Options), Options)!;

    /// <summary>
    /// Reads a package file and validates it. A value of the wrong type is refused with the path
    /// of its field, like a broken rule.
    /// </summary>
    public static TestPackage Import(string json)
    {
        if (json.Length > 5_000_000) throw new InvalidDataException("Package exceeds the 5 MB limit.");
        TestPackage package;
        try { package = Read<TestPackage>(json); }
        catch (JsonException ex) when (ex.Path is not null) { throw new PackageFieldValidationException(ex.Path.TrimStart('$', '.'), "The value has the wrong type or is not valid JSON."); }
        Validate(package);
        return package;
    }

    /// <summary>
    /// Checks what execution relies on before anything is sent: unique case and query ids,
    /// references to saved queries, sendable requests, evaluable checks and valid preparations.
    /// </summary>
    public static void Validate(TestPackage package)
    {
        if (package.Cases is null) throw new PackageFieldValidationException("cases", "A package needs a list of cases.");
        if (package.Queries is null) throw new PackageFieldValidationException("queries", "A package needs a list of queries.");
        var queryIds = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < package.Queries.Count; i++)
        {
            var path = $"queries[{i}]";
            Field(path, () => DatabaseQueries.Validate(package.Queries[i]));
            if (!queryIds.Add(package.Queries[i].Id)) throw new PackageFieldValidationException(path + ".id", "Query IDs must be unique.");
        }
        var caseIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (list, name) in new[] { (package.Cases, "cases"), (package.GuidedActions ?? [], "guidedActions") })
            for (var i = 0; i < list.Count; i++)
            {
                var test = list[i]; var path = $"{name}[{i}]";
                if (test is null) throw new PackageFieldValidationException(path, "A case cannot be null.");
                if (string.IsNullOrWhiteSpace(test.Id) || !caseIds.Add(test.Id)) throw new PackageFieldValidationException(path + ".id", "Case IDs must be present and unique.");
                if (test.Request is null) throw new PackageFieldValidationException(path + ".request", "A case needs a request.");
                Request(test.Request, path + ".request", "Request");
                if (test.FixtureQueryId.Length > 0 && !queryIds.Contains(test.FixtureQueryId)) throw new PackageFieldValidationException(path + ".fixtureQueryId", $"No saved query has the ID '{test.FixtureQueryId}'.");
                for (var j = 0; j < test.Assertions.Count; j++) Field($"{path}.assertions[{j}].expected", () => Expected(test.Assertions[j]));
                for (var j = 0; j < test.DatabaseChecks.Count; j++)
                {
                    var check = test.DatabaseChecks[j]; var checkPath = $"{path}.databaseChecks[{j}]";
                    if (!queryIds.Contains(check.QueryId)) throw new PackageFieldValidationException(checkPath + ".queryId", $"No saved query has the ID '{check.QueryId}'.");
                    if (!Enum.IsDefined(check.Kind)) throw new PackageFieldValidationException(checkPath + ".kind", "Unknown database check kind.");
                    Field(checkPath + ".expectedJson", () => { using var _ = JsonDocument.Parse(check.ExpectedJson); });
                }
                for (var j = 0; j < (test.AppliesWhen?.Count ?? 0); j++)
                {
                    var condition = test.AppliesWhen![j];
                    if (string.IsNullOrWhiteSpace(condition.IdentityRef) || string.IsNullOrWhiteSpace(condition.Claim)) throw new PackageFieldValidationException($"{path}.appliesWhen[{j}]", "A condition needs an identity and a claim.");
                    Field($"{path}.appliesWhen[{j}].expectedJson", () => Preparations.Scalar(condition.ExpectedJson));
                }
                if (test.Preparation is { } plan) Field(path + ".preparation", () => Preparations.Validate(plan));
            }
    }

    public static void ValidateRequest(RequestDefinition request, string label) => Request(request, "request", label);

    static readonly Regex Token = new(@"^[!#$%&'*+.^_`|~0-9A-Za-z-]+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Only what the transport cannot send is refused; URLs and values may still hold bindings.
    /// </summary>
    static void Request(RequestDefinition request, string path, string label)
    {
        void Fail(string field, string message) => throw new PackageFieldValidationException(path + "." + field, label + ": " + message);
        if (request.Method is null || !Token.IsMatch(request.Method)) Fail("method", "Use an HTTP method such as GET or POST.");
        if (request.Url is null) Fail("url", "A URL is required; it may be empty to use the base URL.");
        if (string.IsNullOrWhiteSpace(request.IdentityRef)) Fail("identityRef", "Select an identity, or \"none\" for no authentication.");
        if (request.Headers is null || request.Query is null || request.Parts is null) Fail("headers", "Headers, query fields and parts must be lists.");
        for (var i = 0; i < request.Headers!.Count; i++) if (request.Headers[i].Enabled && !Token.IsMatch(request.Headers[i].Name ?? "")) Fail($"headers[{i}].name", "Header names must be HTTP tokens.");
        for (var i = 0; i < request.Query!.Count; i++) if (request.Query[i].Enabled && string.IsNullOrEmpty(request.Query[i].Name)) Fail($"query[{i}].name", "Enabled query fields need a name.");
        if (!Enum.IsDefined(request.BodyKind)) Fail("bodyKind", "Unknown body kind.");
        for (var i = 0; i < request.Parts!.Count; i++) if (request.Parts[i].Binary && !Base64(request.Parts[i].Value)) Fail($"parts[{i}].value", "A binary part must be base64.");
    }

    static bool Base64(string value) => value is not null && Convert.TryFromBase64String(value, new byte[value.Length], out _);

    /// <summary>
    /// Refuses expected values that Assertions.Evaluate could not read after the request is sent.
    /// </summary>
    static void Expected(Assertion a)
    {
        if (!Enum.IsDefined(a.Kind)) throw new InvalidDataException("Unknown check kind.");
        if (a.Expected is null || a.Selector is null) throw new InvalidDataException("Expected value and selector cannot be null.");
        var invariant = CultureInfo.InvariantCulture;
        switch (a.Kind)
        {
            case CheckKind.StatusIn: foreach (var status in JsonDocument.Parse(a.Expected).RootElement.EnumerateArray()) status.GetInt32(); break;
            case CheckKind.DurationLessThan: long.Parse(a.Expected, invariant); break;
            case CheckKind.JsonArrayCount: int.Parse(a.Expected, invariant); break;
            case CheckKind.JsonGreaterThan or CheckKind.JsonLessThan: decimal.Parse(a.Expected, invariant); break;
            case CheckKind.JsonEquals: JsonDocument.Parse(a.Expected).Dispose(); break;
            case CheckKind.JsonSchema: SchemaChecks.Build(a.Expected); break;
        }
    }

    /// <summary>
    /// Runs a rule of another part and reports its failure against the field path.
    /// </summary>
    static void Field(string path, Action check)
    {
        try { check(); }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or FormatException or InvalidOperationException or OverflowException)
        { throw ex as PackageFieldValidationException ?? new PackageFieldValidationException(path, ex.Message); }
    }
}
