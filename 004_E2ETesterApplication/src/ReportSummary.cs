/*
 * Carries a report's overall verdict, case and attempt counts, failure flag and attempt policy.
 */
using E2ETester.Core;

namespace E2ETester.Application;

public sealed record ReportSummary(Verdict Verdict, int TotalCases, int ExecutedCases, int Attempts, bool HadFailures, string EffectiveAttemptPolicy);
