/*
 * Records one data preparation within a run: the plan, its HTTP evidence, the value found before
 * the change and identifying hashes; every member is init-only except Status.
 */
namespace E2ETester.Core;

public sealed record PreparationRecovery
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string RunId { get; init; } = "";
    public string CaseId { get; init; } = "";
    public string PackageId { get; init; } = "";
    public string BaseUrl { get; init; } = "";
    public string IdentityRef { get; init; } = "";
    public string PreviousTokenHash { get; init; } = "";
    public string ConnectionFingerprint { get; init; } = "";
    public PreparationPlan Plan { get; init; } = new();
    public List<PreparationHttpAudit> HttpEvidence { get; init; } = [];
    /// <summary>
    /// Holds the JSON literal null until a prior value is stored.
    /// </summary>
    public string OriginalJson { get; init; } = "null";
    public string Status { get; set; } = "pending";
    public DateTimeOffset StartedAt { get; init; } = DateTimeOffset.UtcNow;
}
