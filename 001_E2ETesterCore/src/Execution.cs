/*
 * Records the outcome of a test run in serializable form. A TestRun holds the package, its hash,
 * the base URL and a list of attempts, and each Attempt records one case's request, identity,
 * changes, assertions, response, checks and database evidence. Init-only members are fixed when an
 * object is created. Settable members such as FinishedAt, State, Verdict, Response and Checks are
 * filled in later as execution proceeds.
 */
using System.Text.Json.Serialization;

namespace E2ETester.Core;

/// <summary>
/// Describes the request as handed to HttpClient. HasBody and BodyBytes are separate properties, so
/// a consumer reads them directly rather than working them out from Body.
/// </summary>
public sealed record SentRequest
{
    public string Method { get; init; } = "GET";
    public string Url { get; init; } = "";
    public string HttpVersion { get; init; } = "1.1";
    public Dictionary<string, string[]> Headers { get; init; } = new();
    public string Body { get; init; } = "";
    public string BodyEncoding { get; init; } = "text";
    public bool HasBody { get; init; }
    public long BodyBytes { get; init; }
    public string Note { get; init; } = "Request prepared for HttpClient; includes authentication, cookies and derived content headers. Not a packet capture. HTTP negotiation/proxy framing may differ.";
}

public sealed record Attempt
{
    public string ExecutionId { get; init; } = "";
    public Dictionary<string, string> CaptureSources { get; init; } = new();
    /// <summary>
    /// Each new attempt gets a fresh GUID in "N" format, which is 32 hex digits with no hyphens,
    /// unless the creator sets an Id.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string CaseId { get; init; } = "";
    public string CaseTitle { get; init; } = "";
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedAt { get; set; }
    public AttemptState State { get; set; }
    /// <summary>
    /// Stays Inconclusive unless a verdict is set later.
    /// </summary>
    public Verdict Verdict { get; set; } = Verdict.Inconclusive;
    public string IdentityAlias { get; init; } = "none";
    public AuthKind AuthKind { get; init; } = AuthKind.None;
    public VerifiedIdentity? VerifiedIdentity { get; init; }
    public string EffectiveUrl { get; init; } = "";
    public RequestDefinition Request { get; init; } = new();
    public List<FieldChange> Changes { get; init; } = new();
    public List<Assertion> Assertions { get; init; } = new();
    public ResponseSnapshot? Response { get; set; }
    public List<CheckResult> Checks { get; set; } = new();
    public FixtureSelection? Fixture { get; init; }
    public List<DatabaseCheckPlan> DatabasePlans { get; init; } = new();
    public List<QueryEvidence> DatabaseEvidence { get; set; } = new();
    public List<ManualAssessment> ManualAssessments { get; set; } = new();
}

public sealed record TestRun
{
    /// <summary>
    /// When PreparationLog is null, the property is left out of the serialized JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<PreparationAudit>? PreparationLog { get; set; }

    /// <summary>
    /// Uses the same default as Attempt.Id, a new 32-digit hex GUID.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedAt { get; set; }
    public string PackageHash { get; init; } = "";
    public TestPackage Package { get; set; } = new();
    public string BaseUrl { get; init; } = "";
    public List<Attempt> Attempts { get; set; } = new();
}
