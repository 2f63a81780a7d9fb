/*
 * Holds a workspace's loaded and edited packages, an optional query draft and the selected run and
 * case. Snapshot copies the record and replaces both packages and the query draft with
 * PackageJson.Clone results.
 */
using E2ETester.Core;

namespace E2ETester.Application;

public sealed record WorkspaceDraft
{
    public string? SourcePackageFileName { get; init; }
    public int Version { get; init; } = 1;
    public string? RunId { get; init; }
    public string? SelectedCaseId { get; init; }

    public TestPackage Baseline { get; init; } = new();
    public TestPackage Edited { get; init; } = new();
    public QueryDefinition? QueryDraft { get; init; }

    public WorkspaceDraft Snapshot()
    {
        var snapshot = this with
        {
            Baseline = PackageJson.Clone(Baseline), Edited = PackageJson.Clone(Edited),
            QueryDraft = QueryDraft is null ? null : PackageJson.Clone(new TestPackage { Queries = [QueryDraft] }).Queries[0]
        };
        return snapshot;
    }
}
