/*
 * Collapses check results, single attempts and whole test runs into one Verdict: any Fail wins,
 * and Pass needs every counted item to pass.
 */
namespace E2ETester.Core;

public static class Outcomes
{
    public static Verdict ForAttempt(Attempt? attempt)
    {
        if (attempt is null) return Verdict.Inconclusive;
        var assessment = attempt.ManualAssessments.LastOrDefault();
        // The newest manual assessment overrides the attempt's own verdict only when the state is
        // not the enum default and its evidence still matches the attempt.
        if (attempt.State != default
            && assessment is not null
            && AssessmentEvidence.IsCurrent(attempt, assessment))
            return assessment.Verdict;
        return attempt.Verdict;
    }

    public static Verdict Evaluate(IEnumerable<CheckResult> checks)
    {
        var required = checks.Where(c => c.Required).ToArray();
        if (required.Any(c => c.Verdict == Verdict.Fail)) return Verdict.Fail;
        // With no required checks the result is Inconclusive, not Pass.
        return required.Length > 0 && required.All(c => c.Verdict == Verdict.Pass)
            ? Verdict.Pass
            : Verdict.Inconclusive;
    }

    public static Verdict ForRun(TestRun run)
    {
        var result = run.Package.Cases
            .Select(c => run.Attempts.LastOrDefault(a => a.CaseId == c.Id))
            .ToArray();
        if (result.Any(a => ForAttempt(a) == Verdict.Fail)) return Verdict.Fail;
        // A case with no attempt maps to null, so it can never count as Pass.
        return result.Length > 0 && result.All(a => a?.State == AttemptState.Completed && ForAttempt(a) == Verdict.Pass)
            ? Verdict.Pass
            : Verdict.Inconclusive;
    }
}
