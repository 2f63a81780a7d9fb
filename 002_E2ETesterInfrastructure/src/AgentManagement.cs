/*
 * Immutable records describe what an agent may do: allowed base URLs, permission flags, and the
 * identities and databases it can use. Secrets and connection strings are not stored; each
 * identity and database names the environment variable holding them.
 */
using E2ETester.Core;

namespace E2ETester.Infrastructure;

public sealed record AgentIdentity(
    string Alias,
    AuthKind Kind,
    string SecretEnvironmentVariable,
    string HeaderName = "Authorization",
    string Prefix = "",
    BrowserLoginSettings? Browser = null
);

public sealed record AgentDatabase(
    string Alias,
    DatabaseProvider Provider,
    string ConnectionEnvironmentVariable,
    bool AllowPreparation = false
);

public sealed record AgentConfiguration
{
    public string Workspace { get; init; } = "";
    public List<string> AllowedBaseUrls { get; init; } = [];
    public bool AllowHttp { get; init; }
    public bool AllowAuthoring { get; init; }
    public bool AllowSavedQueries { get; init; }
    public bool AllowInteractiveLogin { get; init; }
    public bool AllowPreparation { get; init; }
    public List<PreparationPlan> ApprovedPreparations { get; init; } = [];
    public List<QueryDefinition> SavedQueries { get; init; } = [];
    public List<AgentIdentity> Identities { get; init; } = [];
    public List<AgentDatabase> Databases { get; init; } = [];
}

/// <summary>
/// Ties a run's test case at a given revision to its chosen fixture; State starts as prepared
/// unless given.
/// </summary>
public sealed record PreparedExecution(
    string Id,
    string RunId,
    string CaseId,
    string Revision,
    TestCase Case,
    FixtureSelection Fixture,
    string State = "prepared"
);
