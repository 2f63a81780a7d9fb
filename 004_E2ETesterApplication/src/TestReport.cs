/*
 * Bundles export metadata, the summary, per-case coverage, check evidence, redactions and the full
 * run into one report record.
 */
using E2ETester.Core;

namespace E2ETester.Application;

public sealed record TestReport(
    string SchemaVersion,
    string ReportId,
    DateTimeOffset ExportedAt,
    bool Provisional,
    string ApplicationVersion,
    string TargetBuild,
    ReportSummary Summary,
    List<CaseCoverage> Coverage,
    List<ReportCheck> CheckEvidence,
    string Redactions,
    TestRun Run);
