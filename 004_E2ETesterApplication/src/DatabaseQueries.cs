/*
 * Validates, runs and judges database queries used as test evidence. ExecuteAsync validates the
 * definition and requires the profile's alias and provider to match it. It resolves "{{" parameter
 * bindings from a fixture row or response body into the copy made by PackageJson.Clone, passes
 * that copy to the executor, and wraps the result via SafeEvidence. Assess turns evidence into a
 * verdict for one DatabaseCheck. SelectFixture picks one row of complete evidence for later
 * bindings to read.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using E2ETester.Core;

namespace E2ETester.Application;

public sealed class DatabaseQueries
{
    /// <summary>
    /// The injected executor is the only member here that runs a query.
    /// </summary>
    readonly IDatabaseExecutor executor;
    public DatabaseQueries(IDatabaseExecutor executor) => this.executor = executor;
    public static void Validate(QueryDefinition query)
    {
        if (string.IsNullOrWhiteSpace(query.Id) || string.IsNullOrWhiteSpace(query.ConnectionRef) || string.IsNullOrWhiteSpace(query.Sql)) throw new InvalidDataException("Query ID, connection reference and SQL are required.");
        // Bindings may appear only in parameter values; SQL text containing "{{" is rejected
        // outright.
        if (query.Sql.Contains("{{", StringComparison.Ordinal)) throw new InvalidDataException("SQL text cannot contain bindings. Use named parameters such as @id.");
        // Both ranges are inclusive, so a RowLimit of 0 or 10,001 and a timeout of 0 or 601
        // seconds are rejected.
        if (query.RowLimit is < 1 or > 10_000 || query.TimeoutSeconds is < 1 or > 600) throw new InvalidDataException("Query limits must be 1–10,000 rows and 1–600 seconds.");
        // Names are compared with the leading '@' trimmed and case ignored, so "@Id" and "id"
        // count as duplicates.
        if (query.Parameters.Select(p => p.Name.TrimStart('@')).Distinct(StringComparer.OrdinalIgnoreCase).Count() != query.Parameters.Count) throw new InvalidDataException("Query parameter names must be unique.");
        foreach (var p in query.Parameters) if (!Regex.IsMatch(p.Name, "^@?[A-Za-z_][A-Za-z0-9_]*$")) throw new InvalidDataException("Use simple named SQL parameters, for example @userId.");
    }
    /// <summary>
    /// Produces uppercase hex of a SHA-256 over the UTF-8 bytes of PackageJson.Write, so any change
    /// to the serialized definition changes the fingerprint.
    /// </summary>
    public static string Fingerprint(QueryDefinition query) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(PackageJson.Write(query))));
    public async Task<QueryEvidence> ExecuteAsync(QueryDefinition definition, DatabaseConnectionProfile profile, CancellationToken token, FixtureSelection? fixture = null, string? responseBody = null)
    {
        Validate(definition);
        if (profile.Alias != definition.ConnectionRef || profile.Provider != definition.Provider) throw new InvalidOperationException("Select the connection alias and provider required by this query.");
        var query = PackageJson.Clone(definition);
        // Only non-null parameters whose value starts with "{{" are resolved; every other value
        // goes to the executor as written.
        foreach (var p in query.Parameters) if (!p.IsNull && p.Value.StartsWith("{{", StringComparison.Ordinal))
            {
                var resolved = ValueBindings.Resolve(p.Value, fixture, responseBody);
                // A binding that resolves to JSON null marks the parameter null instead of passing
                // text.
                p.IsNull = resolved.ValueKind is JsonValueKind.Null;
                p.Value = ValueBindings.Text(resolved);
            }
        var result = await executor.ExecuteAsync(query, profile, token);
        return SafeEvidence(query, result, profile.ConnectionString);
    }
    /// <summary>
    /// Builds evidence from clones of the query, with any resolved parameter values, and of the
    /// result.
    /// </summary>
    public static QueryEvidence SafeEvidence(QueryDefinition query, QueryResult result, string connectionString = "") => new()
    {
        Query = PackageJson.Clone(query), Result = PackageJson.Clone(result)
    };
    public static CheckResult Assess(DatabaseCheck check, QueryEvidence evidence)
    {
        // Check ids gain a "db:" prefix in the result, and ExpectedJson is reported as the
        // expected value.
        CheckResult Result(Verdict verdict, string actual, string message) => new("db:" + check.Id, check.Required, verdict, check.ExpectedJson, actual, message);
        var r = evidence.Result;
        // An error or truncation makes every check kind inconclusive, before any counting.
        if (r.ErrorCode is not null || r.Truncated) return Result(Verdict.Inconclusive, r.ErrorCode ?? "truncated", "Database evidence is incomplete.");
        // RowExists passes when at least one row came back, and RowAbsent when none did; the row
        // count is reported as actual.
        if (check.Kind is DatabaseCheckKind.RowExists or DatabaseCheckKind.RowAbsent) return Result(r.Rows.Count > 0 == (check.Kind == DatabaseCheckKind.RowExists) ? Verdict.Pass : Verdict.Fail, r.Rows.Count.ToString(CultureInfo.InvariantCulture), "Row existence check.");
        JsonElement value;
        // The row count becomes a JSON number, so 3 rows compared with ExpectedJson "3" pass.
        if (check.Kind == DatabaseCheckKind.RowCount) value = JsonSerializer.SerializeToElement(r.Rows.Count);
        else
        {
            // Scalar kinds need exactly one row; zero or two rows fail, with the count as actual.
            if (r.Rows.Count != 1) return Result(Verdict.Fail, r.Rows.Count.ToString(CultureInfo.InvariantCulture), "Scalar check requires exactly one row.");
            if (!r.Rows[0].TryGetValue(check.Column, out value)) return Result(Verdict.Inconclusive, "Missing column", $"Query did not return '{check.Column}'.");
        }
        // ExpectedJson is parsed before any comparison, so invalid expected JSON throws out of
        // Assess.
        using var expected = JsonDocument.Parse(check.ExpectedJson);
        var equal = JsonNode.DeepEquals(JsonNode.Parse(value.GetRawText()), JsonNode.Parse(check.ExpectedJson));
        if (check.Kind == DatabaseCheckKind.ScalarNotEquals) equal = !equal;
        if (check.Kind is DatabaseCheckKind.ScalarGreaterThan or DatabaseCheckKind.ScalarLessThan)
        {
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out var actual) || !expected.RootElement.TryGetDecimal(out var wanted)) return Result(Verdict.Inconclusive, value.GetRawText(), "Ordered comparison requires decimal numbers.");
            // For ordered kinds this replaces the equality result computed above; for example,
            // actual 7 against expected 5 passes ScalarGreaterThan.
            equal = check.Kind == DatabaseCheckKind.ScalarGreaterThan ? actual > wanted : actual < wanted;
        }
        return Result(equal ? Verdict.Pass : Verdict.Fail, value.GetRawText(), equal ? "Database expectation matched." : "Database expectation did not match.");
    }
    public static FixtureSelection SelectFixture(QueryEvidence evidence, int rowIndex)
    {
        // Only complete, error-free results can supply a fixture.
        if (evidence.Result.ErrorCode is not null || evidence.Result.Truncated) throw new InvalidOperationException("Load a complete successful query result before choosing a fixture.");
        // The row index must lie in 0 to Count−1; there is no default row.
        if (rowIndex < 0 || rowIndex >= evidence.Result.Rows.Count) throw new InvalidOperationException("Select a fixture row explicitly.");
        return new(PackageJson.Clone(evidence), rowIndex);
    }
}
