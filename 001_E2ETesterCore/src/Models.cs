/*
 * Defines the shared types for test runs: enums for attempt states, verdicts, database providers,
 * and the kinds of steps, preparations, checks, authentication and request bodies, plus records
 * that hold audit data for a preparation and its HTTP calls.
 */
namespace E2ETester.Core;

public enum AttemptState { Running, Completed, Cancelled, Interrupted }
public enum Verdict { Pass, Fail, Inconclusive }

public enum DatabaseProvider { Sqlite, SqlServer, MySql, PostgreSql }
public enum TestStepKind { Http, SwaggerAuthentication }
public enum PreparationKind { DatabaseValue, ApiValue }
public enum DatabaseCheckKind { RowCount, ScalarEquals, ScalarNotEquals, ScalarGreaterThan, ScalarLessThan, RowExists, RowAbsent }
public enum AuthKind { None, Bearer, ApiToken }
public enum RequestBodyKind { Text, FormUrlEncoded, Multipart, Binary }
public enum CheckKind { Status, BodyContains, JsonEquals, HeaderEquals, StatusIn, HeaderExists, JsonExists, JsonGreaterThan, JsonLessThan, JsonArrayCount, DurationLessThan, BodyNotEmpty, JsonSchema }
public enum ParameterType { String, Int64, Decimal, Boolean, Guid, DateTimeOffset }

/// <summary>
/// StatusCode is nullable, so an entry can be recorded without any status code.
/// </summary>
public sealed record PreparationHttpAudit(DateTimeOffset At, string Method, string Url, int? StatusCode, string Outcome);
public sealed record PreparationAudit(
    DateTimeOffset At,
    string CaseId,
    string Title,
    string Status)
{
    /// <summary>
    /// These init-only properties start as empty strings rather than null, so callers may leave any
    /// of them unset.
    /// </summary>
    public string OperationId { get; init; } = "";
    public string RunId { get; init; } = "";
    public string IdentityRef { get; init; } = "";
    public string BaseUrl { get; init; } = "";
    public string ExecutionJson { get; init; } = "";
    /// <summary>
    /// Defaults to the text of an empty JSON array rather than an empty string, so it is valid JSON
    /// even when no evidence is set.
    /// </summary>
    public string HttpEvidenceJson { get; init; } = "[]";
}
