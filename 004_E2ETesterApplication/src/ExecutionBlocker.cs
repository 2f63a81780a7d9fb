/*
 * Carries one reason why a run cannot proceed, optionally tied to a case.
 */
namespace E2ETester.Application;

public sealed record ExecutionBlocker(string Code, string Message, string? CaseId = null);
