/*
 * Immutable record of one check's outcome: its verdict, whether it is required, and the expected
 * and actual values as JSON and as text.
 */
using System.Text.Json;
using E2ETester.Core;

namespace E2ETester.Application;

public sealed record ReportCheck(
    string AttemptId,
    string CheckId,
    bool Required,
    Verdict Verdict,
    JsonElement? Expected,
    JsonElement? Actual,
    string? ExpectedText,
    string? ActualText,
    string? Message,
    string? EvidencePointer);
