/*
 * Hashes attempt evidence and checks whether a manual assessment is current by forwarding each
 * call to AssessmentEvidence.
 */
using E2ETester.Core;

namespace E2ETester.Application;

/// <summary>Helpers for optional human review.</summary>
public static class ManualAssessments
{
    public static string EvidenceHash(Attempt attempt) => AssessmentEvidence.EvidenceHash(attempt);
    public static bool IsCurrent(Attempt attempt, ManualAssessment assessment) =>
        AssessmentEvidence.IsCurrent(attempt, assessment);
}
