/*
 * Records that carry database queries and their outcomes: a QueryResult holds timing, column
 * metadata, rows as column-name-to-JSON maps and error fields, and QueryEvidence wraps a query
 * with its result, optionally linked to a check and its assessment.
 */
using System.Text.Json;

namespace E2ETester.Core;

public sealed record DatabaseCheckPlan(DatabaseCheck Check, QueryDefinition Query);

public sealed record DatabaseColumn(string Name, string DataType);

public sealed record QueryResult
{
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    public long DurationMs { get; init; }
    public List<DatabaseColumn> Columns { get; init; } = [];
    public List<Dictionary<string, JsonElement>> Rows { get; init; } = [];
    public bool Truncated { get; init; }
    public string? ErrorCode { get; init; }
    public string? Error { get; init; }
}

public sealed record QueryEvidence
{
    /// <summary>
    /// Defaults to a new GUID written as 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public QueryDefinition Query { get; init; } = new();
    public QueryResult Result { get; init; } = new();
    public string? CheckId { get; init; }
    public CheckResult? Assessment { get; init; }
    public string Purpose { get; init; } = "exploration";
}

public sealed record FixtureSelection(QueryEvidence Evidence, int RowIndex);
