/*
 * Immutable records holding check results, field changes and manual assessments; being records,
 * they compare by value.
 */
namespace E2ETester.Core;

public sealed record CheckResult(
    string Id,
    bool Required,
    Verdict Verdict,
    string Expected,
    string Actual,
    string Message);

public sealed record FieldChange(string Path, string Original, string Current);

public sealed record ManualAssessment(
    string Id,
    DateTimeOffset CreatedAt,
    string Reviewer,
    Verdict Verdict,
    string Reason,
    Verdict AutomatedVerdict,
    string EvidenceHash,
    string ReviewerSource = "self_declared");
