using E2ETester.Core;

namespace E2ETester.Application;

/// <summary>
/// Provisional verdict coverage for one authored case.
/// </summary>
public sealed record CaseCoverage(
    string CaseId,
    string Title,
    string? ParentId,
    string? AttemptId,
    Verdict? Verdict,
    string? State,
    Verdict? ManualVerdict,
    string? ManualAssessmentId,
    bool? ManualAssessmentIsCurrent);
