/*
 * Mutable record for one test step, bundling its request, assertions, fixture query and database
 * checks, plus optional applicability conditions and preparation that JSON output omits when null.
 */
using System.Text.Json.Serialization;

namespace E2ETester.Core;

public sealed record TestCase
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<IdentityClaimCondition>? AppliesWhen { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PreparationPlan? Preparation { get; set; }

    public TestStepKind Kind { get; set; }
    /// <summary>
    /// Format N gives 32 hex digits without hyphens; deserialized JSON carrying an Id replaces this
    /// default.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string? ParentId { get; set; }
    public string Title { get; set; } = "New test";
    public string Instructions { get; set; } = "Review the request and expected result, then send.";
    public RequestDefinition Request { get; set; } = new();
    public List<Assertion> Assertions { get; set; } = [];
    public string FixtureQueryId { get; set; } = "";
    public bool FixtureRequired { get; set; }
    public List<DatabaseCheck> DatabaseChecks { get; set; } = [];
}
