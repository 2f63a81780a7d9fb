/*
 * Package of test cases and queries with default version, revision, title and local base URL; null
 * guided actions are left out of JSON.
 */
using System.Text.Json.Serialization;

namespace E2ETester.Core;

/// <summary>
/// Generated record equality compares the list properties by reference, not by their contents.
/// </summary>
public sealed record TestPackage
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<TestCase>? GuidedActions { get; set; }
    public string SchemaVersion { get; set; } = "1.4";
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public int Revision { get; set; } = 1;
    public string Title { get; set; } = "Untitled package";
    public string Description { get; set; } = "";
    public string BaseUrl { get; set; } = "http://localhost:5188";
    public List<TestCase> Cases { get; set; } = [];
    public List<QueryDefinition> Queries { get; set; } = [];
}
