/*
 * Fingerprints an attempt's recorded evidence so that a manual assessment can be checked against
 * it later. The listed attempt fields are serialized to JSON with fixed options, then hashed with
 * SHA-256. An assessment counts as current only while its stored hash still equals a freshly
 * computed one. The records below carry identity, login, database and query settings.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace E2ETester.Core;

public static class AssessmentEvidence
{
    /// <summary>
    /// These options shape the hashed JSON, so changing the naming, indentation or enum converter
    /// makes every stored assessment hash stale.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true, Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) } };

    /// <summary>
    /// Property order and membership define the hash; adding, removing or reordering a field
    /// changes it. The result is 64 uppercase hex characters.
    /// </summary>
    public static string EvidenceHash(Attempt attempt) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
    {
        attempt.Id,
        attempt.CaseId,
        attempt.State,
        attempt.Verdict,
        attempt.IdentityAlias,
        attempt.AuthKind,
        attempt.VerifiedIdentity,
        attempt.EffectiveUrl,
        attempt.Request,
        attempt.Assertions,
        attempt.Response,
        attempt.Checks,
        attempt.Changes,
        attempt.Fixture,
        attempt.DatabasePlans,
        attempt.DatabaseEvidence,
        attempt.CaptureSources
    }, Options))));

    /// <summary>
    /// Plain string equality is case-sensitive, so a stored hash in lowercase hex never matches.
    /// </summary>
    public static bool IsCurrent(Attempt attempt, ManualAssessment assessment) => assessment.EvidenceHash == EvidenceHash(attempt);
}

public sealed record VerifiedIdentity(string Issuer, string Subject, string DisplayName, DateTimeOffset ExpiresAt, string Source = "validated_oidc_id_token");
public sealed record BrowserLoginSettings(string Authority, string ClientId, string Scope, string RedirectUri, string ExpectedSubject = "", bool AllowLocalHttp = false);
public sealed record DatabaseConnectionProfile(string Alias, DatabaseProvider Provider, string ConnectionString, bool ReadOnlyCredentialsConfirmed = false);
public sealed record QueryParameter
{
    public string Name { get; set; } = "id";
    public ParameterType Type { get; set; } = ParameterType.String;
    public string Value { get; set; } = "";
    public bool IsNull { get; set; }
    public bool Sensitive { get; set; }
}

public sealed record QueryDefinition
{
    /// <summary>
    /// Each new definition gets a fresh 32-hex-digit id without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "New query";
    public string ConnectionRef { get; set; } = "local-db";
    public DatabaseProvider Provider { get; set; }
    public string Sql { get; set; } = "SELECT 1 AS value";
    public List<QueryParameter> Parameters { get; set; } = [];
    public List<string> SensitiveColumns { get; set; } = [];
    public int TimeoutSeconds { get; set; } = 30;
    public int RowLimit { get; set; } = 1000;
}
