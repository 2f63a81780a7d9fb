namespace E2ETester.Application;

/// <summary>
/// One row of the run history. FinishedAt is null while the run can still be resumed.
/// </summary>
public sealed record RunSummary(string Id, string Title, DateTimeOffset StartedAt, DateTimeOffset? FinishedAt);
