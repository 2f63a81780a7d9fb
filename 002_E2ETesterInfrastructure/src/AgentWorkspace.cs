/*
 * Gates an agent's access to HTTP test runs, saved database queries, browser logins and
 * environment preparation behind host configuration. Commands such as StartAsync, PrepareAsync and
 * FinishAsync take the single-slot semaphore and then call Idle, so one command runs at a time and
 * none starts while a background execution or login is still running. Sending a request takes two
 * phases: PrepareAsync stores a prepared record under a new ID, and ExecuteAsync dispatches that
 * record once, on a background task tracked in the active map. Environment preparation keeps
 * recovery entries in a Windows-only protected store, and those entries must be restored before
 * other cases can run.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using E2ETester.Application;
using E2ETester.Core;
namespace E2ETester.Infrastructure;

public sealed class AgentWorkspace : IAsyncDisposable
{
    private readonly AgentConfiguration configuration;
    private readonly SqliteRunStore store;
    private readonly RunCoordinator coordinator;
    /// <summary>
    /// Returns null for a blank variable name without reading the environment, and callers treat
    /// null the same as an unset secret.
    /// </summary>
    private static string? EnvironmentValue(string name) => string.IsNullOrWhiteSpace(name) ? null : Environment.GetEnvironmentVariable(name);
    /// <summary>
    /// Serialises commands: each one waits here and releases in a finally block, so an exception
    /// never leaves the slot held.
    /// </summary>
    private readonly SemaphoreSlim commands = new(1, 1);
    /// <summary>
    /// Keyed by execution ID or by a "login:" operation ID. Entries stay after their task
    /// completes, so Idle tests completion rather than presence.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Task Task, CancellationTokenSource Cancel)> active = new();
    /// <summary>
    /// Keyed by identity alias with ordinal comparison. A session is added only by a successful
    /// login and is removed when it fails to yield an identity.
    /// </summary>
    private readonly ConcurrentDictionary<string, BrowserTokenSession> browserSessions = new(StringComparer.Ordinal);
    public AgentWorkspace(AgentConfiguration configuration)
    {
        // Every allowed base URL is checked up front: it must be absolute, use http or https, and
        // carry no user info, query or fragment. Otherwise construction fails before any store is
        // opened.
        if (string.IsNullOrWhiteSpace(configuration.Workspace)) throw new InvalidDataException("A workspace path is required.");
        foreach (var url in configuration.AllowedBaseUrls) if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https") || u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0) throw new InvalidDataException("Allowed targets must be HTTP(S) base URLs without credentials.");
        this.configuration = configuration;
        store = new(configuration.Workspace);
        // Preparation targets build their own transport with the same constructor argument of 10 *
        // 1024 * 1024, which is 10,485,760.
        coordinator = new(store, new HttpTransport(10 * 1024 * 1024));
    }
    /// <summary>
    /// Preparation is reported as allowed only on Windows, because the protected store used for
    /// recovery entries is Windows-only. Configured is true for a browser identity only while a
    /// session exists that does not require login. For other identities it is true when the secret
    /// variable has a non-empty value.
    /// </summary>
    public object Capabilities() => new
    {
        configuration.AllowHttp,
        configuration.AllowAuthoring,
        configuration.AllowSavedQueries,
        configuration.AllowInteractiveLogin,
        AllowPreparation = configuration.AllowPreparation && OperatingSystem.IsWindows(),
        AllowedBaseUrls = configuration.AllowedBaseUrls,
        Queries = PackageJson.Clone(new TestPackage { Queries = configuration.SavedQueries }).Queries,
        Identities = configuration.Identities.Select(i => new { i.Alias, i.Kind, Web = i.Browser is not null, Configured = i.Browser is not null ? browserSessions.TryGetValue(i.Alias, out var s) && !s.RequiresLogin : !string.IsNullOrEmpty(EnvironmentValue(i.SecretEnvironmentVariable)) }),
        Redaction = "Interactive login uses the user's browser only when host configuration allows it. Identity configuration stays local; request evidence includes captured headers and values."
    };
    /// <summary>
    /// Login tasks count as well as executions, so a pending browser login blocks every command
    /// that calls this.
    /// </summary>
    private void Idle() { if (active.Values.Any(v => !v.Task.IsCompleted)) throw new InvalidOperationException("operation_running: inspect or cancel the active operation first."); }
    /// <summary>
    /// Rejects user info and any percent-encoded slash, backslash, dot or percent sign in the path.
    /// This stops encoded traversal from slipping past the prefix match below.
    /// </summary>
    private void Target(Uri uri)
    {
        var path = uri.AbsolutePath;
        if (uri.UserInfo.Length > 0 || Regex.IsMatch(path, "%(2f|5c|2e|25)", RegexOptions.IgnoreCase)) throw new InvalidOperationException("target_not_permitted");
        // The base URL is given a trailing slash before matching. With a base path of /api, the
        // path /api matches by equality and /api/users matches by prefix. The path /apix fails
        // both tests because the prefix being compared is /api/.
        if (!configuration.AllowedBaseUrls.Any(b => { var a = new Uri(b.TrimEnd('/') + "/"); return uri.Scheme == a.Scheme && uri.Host == a.Host && uri.Port == a.Port && (uri.AbsolutePath == a.AbsolutePath.TrimEnd('/') || uri.AbsolutePath.StartsWith(a.AbsolutePath, StringComparison.Ordinal)); })) throw new InvalidOperationException("target_not_permitted");
    }
    /// <summary>
    /// Resolves an alias to credentials. SingleOrDefault throws if two identities share an alias.
    /// </summary>
    private async Task<IdentitySession> Identity(string alias)
    {
        // The alias "none" gives a session of kind None, which adds no credential.
        if (string.Equals(alias, "none", StringComparison.Ordinal)) return new("none", AuthKind.None);
        var i = configuration.Identities.SingleOrDefault(i => i.Alias == alias) ?? throw new InvalidOperationException("authentication_required: configure the identity outside MCP.");
        if (i.Browser is not null)
        {
            if (!browserSessions.TryGetValue(alias, out var session)) throw new InvalidOperationException("authentication_required");
            // When a browser session cannot produce an identity, it is dropped, so Capabilities
            // then reports the alias as unconfigured until a new login succeeds.
            try { return await session.GetIdentityAsync(alias); }
            catch { browserSessions.TryRemove(alias, out _); throw new InvalidOperationException("authentication_required"); }
        }
        // An unset variable and an empty one are both treated as missing credentials.
        var secret = EnvironmentValue(i.SecretEnvironmentVariable); if (secret is null || secret.Length == 0) throw new InvalidOperationException("authentication_required: configure the identity outside MCP.");
        return new(alias,i.Kind,secret,i.HeaderName,i.Prefix);
    }
    /// <summary>
    /// Lists every configured identity secret and database connection string, using an empty string
    /// for unset ones. The list is handed to the store and the coordinator when packages are saved
    /// or attempts are assessed.
    /// </summary>
    private IEnumerable<string> Secrets() => configuration.Identities.Select(i => EnvironmentValue(i.SecretEnvironmentVariable) ?? "").Concat(configuration.Databases.Select(d => EnvironmentValue(d.ConnectionEnvironmentVariable) ?? ""));
    /// <summary>
    /// SHA-256 hex over the package, the preparation log and each attempt's ID, state and verdict.
    /// Any change to these between PrepareAsync and ExecuteAsync makes the stored preparation
    /// stale.
    /// </summary>
    private static string Revision(TestRun run) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(PackageJson.Write(new { run.Package, run.PreparationLog, Attempts = run.Attempts.Select(a => new { a.Id, a.State, a.Verdict }) }))));
    public Task<IReadOnlyList<RunSummary>> ListRunsAsync(int offset = 0) => store.ListAsync(offset);
    public async Task RecordExecutionIssueAsync(string runId, string caseId, string message)
    {
        // Reuses the latest attempt for the case, or creates an Interrupted attempt if none
        // exists. The ReferenceEquals test appends the attempt only when it was newly created. An
        // inconclusive runner check is added and the verdict is recomputed from all checks. Single
        // throws if the case ID is not in the package.
        await commands.WaitAsync(); try { Idle(); var run = await GetRunAsync(runId); var test = run.Package.Cases.Single(c => c.Id == caseId); var attempt = run.Attempts.LastOrDefault(a => a.CaseId == caseId) ?? new Attempt { CaseId = caseId, CaseTitle = test.Title, State = AttemptState.Interrupted, FinishedAt = DateTimeOffset.UtcNow }; if (!ReferenceEquals(run.Attempts.LastOrDefault(a => a.CaseId == caseId), attempt)) run.Attempts.Add(attempt); attempt.Checks.Add(new("runner",true,Verdict.Inconclusive,"Execution completed","Execution issue",message)); attempt.Verdict=Outcomes.Evaluate(attempt.Checks); await coordinator.SaveAsync(run); }
        finally { commands.Release(); }
    }
    public async Task<TestRun> GetRunAsync(string id) => await store.LoadAsync(id) ?? throw new InvalidDataException("run_not_found");
    private Task SavePreparation(PreparedExecution p) => store.SaveOperationAsync(p.Id, PackageJson.Write(p));
    /// <summary>
    /// Prepared executions are stored as JSON operations under their own ID. A missing record
    /// becomes execution_not_found.
    /// </summary>
    private async Task<PreparedExecution> Preparation(string id) => PackageJson.Read<PreparedExecution>(await store.LoadOperationAsync(id) ?? throw new InvalidDataException("execution_not_found"));
    public async Task<TestRun> StartAsync(string packageJson, string baseUrl)
    {
        // The base URL must be permitted before the package is imported. The package is cloned, so
        // the coordinator never holds the parsed instance.
        await commands.WaitAsync(); try { Idle(); if (!configuration.AllowHttp) throw new InvalidOperationException("http_not_permitted"); Target(new(baseUrl)); var package = PackageJson.Import(packageJson); return await coordinator.StartAsync(PackageJson.Clone(package), baseUrl); } finally { commands.Release(); }
    }
    public async Task<object> PrepareAsync(string runId, string caseId, string? draftJson = null, string? fixtureEvidenceId = null, int rowIndex = 0)
    {
        await commands.WaitAsync(); try
        {
            Idle(); if (!configuration.AllowHttp) throw new InvalidOperationException("http_not_permitted");
            var run = await coordinator.ResumeAsync(runId) ?? throw new InvalidDataException("run_not_found"); if (run.FinishedAt is not null) throw new InvalidOperationException("run_finished");
            // The case is cloned before any draft is applied. A draft replaces only the request
            // and needs authoring permission.
            var test = PackageJson.Clone(run.Package.Cases.Single(c => c.Id == caseId)); if (draftJson is not null) { if (!configuration.AllowAuthoring) throw new InvalidOperationException("authoring_not_permitted"); test = test with { Request = PackageJson.Read<RequestDefinition>(draftJson) }; }
            // Fixture rows come from evidence that QueryAsync saved under "query:" plus the
            // evidence ID. Here rowIndex selects the row.
            FixtureSelection? fixture = null; if (fixtureEvidenceId is not null) { var json = await store.LoadOperationAsync("query:" + fixtureEvidenceId) ?? throw new InvalidDataException("fixture_not_found"); fixture=DatabaseQueries.SelectFixture(PackageJson.Read<QueryEvidence>(json),rowIndex); }
            // Values are bound first, so the check runs on the URL that will actually be sent.
            // Redirects, proxies, client certificates and enabled Host header overrides are all
            // refused.
            var request = ValueBindings.Request(test.Request, fixture, run,null,null); Target(RequestUrls.Resolve(run.BaseUrl, request)); if (request.FollowRedirects||request.ProxyUrl.Length>0||request.ClientCertificateThumbprint.Length>0||request.Headers.Any(h=>h.Enabled&&h.Name.Equals("Host",StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("target_not_permitted: MCP requires explicit cases, default proxy and configured token identities.");
            // Called only to fail early when the identity is unavailable. The session itself is
            // resolved again at execution time.
            await Identity(request.IdentityRef);
            // Cloned through a one-case package that carries the run's queries, so the stored case
            // is validated in the same context as the run.
            var safe = PackageJson.Clone(new TestPackage { Cases = [test], Queries = run.Package.Queries }).Cases[0];
            // The revision snapshot lets ExecuteAsync detect any change to the run made after this
            // point.
            var p = new PreparedExecution(Guid.NewGuid().ToString("N"), runId, caseId, Revision(run), safe, fixture, "prepared"); await SavePreparation(p);
            return new { executionId = p.Id, p.Revision, effectiveRequest = safe with { Request = PackageJson.Clone(request) }, evidenceId = fixture?.Evidence.Id, nextAction = "Call execute_prepared with this ID. Repeating the ID never sends another request." };
        }
        finally{commands.Release();}
    }
    public async Task<object> ExecuteAsync(string executionId)
    {
        // A record that is no longer "prepared" only reports status through OperationAsync, which
        // does not take the semaphore, so there is no deadlock and no second request. Before
        // dispatch, every check from PrepareAsync is repeated, along with revision, applicability
        // and environment checks. The record is saved as "dispatched" before the task starts, so a
        // retry cannot resend it. The TaskCompletionSource holds the task until it is registered
        // in active. The task uses the prepared request and assertions but the run's own case, and
        // it records "finished" or "failed_or_interrupted".
        await commands.WaitAsync(); try { var p = await Preparation(executionId); if (p.State!="prepared") return await OperationAsync(executionId); Idle(); if(!configuration.AllowHttp)throw new InvalidOperationException("http_not_permitted"); var run = await coordinator.ResumeAsync(p.RunId) ?? throw new InvalidDataException("run_not_found"); if(run.FinishedAt is not null)throw new InvalidOperationException("run_finished"); if(p.Revision!=Revision(run))throw new InvalidOperationException("stale_preparation: prepare again after editing the package."); Target(RequestUrls.Resolve(run.BaseUrl, ValueBindings.Request(p.Case.Request,p.Fixture,run,null,null))); var identity=await Identity(p.Case.Request.IdentityRef); var mismatch=await IdentityBindings.ApplicabilityAsync(p.Case,Identity); if(mismatch.Count>0)throw new InvalidOperationException("Case applicability mismatch: "+string.Join(" ",mismatch)+". Review in the desktop; automated overrides are not enabled."); await EnsureEnvironmentAsync(run,p.Case,identity); await SavePreparation(p with { State="dispatched" }); var cancel=new CancellationTokenSource(); var start=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); var task=Task.Run(async()=>{ await start.Task; try { await coordinator.ExecuteAsync(run,run.Package.Cases.Single(c=>c.Id==p.CaseId),p.Case.Request,p.Case.Assertions,identity,cancel.Token,p.Fixture,p.Id); await SavePreparation(p with {State="finished"}); } catch { try { await SavePreparation(p with {State="failed_or_interrupted"}); } catch {} } }); active[p.Id]=(task,cancel); start.SetResult(); return new { executionId, status="running" };
        } finally { commands.Release(); }
    }
    public async Task<object> OperationAsync(string id)
    {
        // A login still marked "running" that this instance is not tracking is reported as
        // interrupted, not as running.
        if (id.StartsWith("login:", StringComparison.Ordinal)) { var payload = PackageJson.Read<JsonElement>(await store.LoadOperationAsync(id) ?? throw new InvalidDataException("execution_not_found")); if(payload.GetProperty("state").GetString()=="running"&&!active.ContainsKey(id))return new {operationId=id,state="interrupted",nextAction="Login was interrupted. Request a new browser login."}; return payload; }
        // A "dispatched" record is shown as running only while its tracked task is incomplete, and
        // as interrupted otherwise. The attempt is found through its ExecutionId.
        var running=active.TryGetValue(id,out var op)&&!op.Task.IsCompleted; var p=await Preparation(id); var attempt=(await GetRunAsync(p.RunId)).Attempts.FirstOrDefault(a=>a.ExecutionId==id); return new {executionId=id,state=p.State=="dispatched"?(running?"running":"interrupted"):p.State,attemptId=attempt?.Id,attempt?.Verdict,nextAction="An interrupted operation is never replayed. Inspect the run before preparing an intentional new attempt."};
    }
    /// <summary>
    /// Only signals cancellation. cancelRequested is true for any tracked ID, including tasks that
    /// have already completed.
    /// </summary>
    public object Cancel(string id) { if(active.TryGetValue(id,out var op))op.Cancel.Cancel(); return new {operationId=id,cancelRequested=active.ContainsKey(id)}; }
    public async Task<object> AuthenticateAsync(string alias)
    {
        await commands.WaitAsync();
        try
        {
            Idle(); if (!configuration.AllowInteractiveLogin) throw new InvalidOperationException("authentication_required");
            var settings = configuration.Identities.SingleOrDefault(i => i.Alias == alias)?.Browser ?? throw new InvalidOperationException("authentication_required");
            // The old session is removed before the new login starts, so the alias reads as
            // unconfigured until the login succeeds.
            BrowserTokenSession.Validate(settings); browserSessions.TryRemove(alias, out _);
            var id = "login:" + Guid.NewGuid().ToString("N"); var cancel = new CancellationTokenSource();
            // The "running" record is written before the task starts, so OperationAsync can always
            // find the operation.
            await store.SaveOperationAsync(id, PackageJson.Write(new { operationId = id, state = "running", alias }));
            var start = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Waits on the start gate, then logs in. On success the session is stored and the
            // record becomes "finished". Any failure records "authentication_required", and a
            // failure to write that record is swallowed.
            var task = Task.Run(async () => { await start.Task; try { var session = await BrowserTokenSession.LoginAsync(settings, null, cancel.Token); browserSessions[alias] = session; await store.SaveOperationAsync(id, PackageJson.Write(new { operationId = id, state = "finished", alias, identity = session.Identity })); } catch { try { await store.SaveOperationAsync(id, PackageJson.Write(new { operationId = id, state = "authentication_required", alias })); } catch { } } });
            active[id] = (task, cancel); start.SetResult();
            return new { operationId = id, state = "running", nextAction = "Complete sign-in in your browser; inspect get_operation. Never provide passwords or OTPs to an agent." };
        }
        finally { commands.Release(); }
    }
    public Task<IReadOnlyList<LibraryEntry>> ListPackagesAsync() => store.ListPackagesAsync();
    public Task<TestPackage?> GetPackageAsync(string id) => store.LoadPackageAsync(id);
    public async Task SavePackageAsync(string json)
    {
        // The import validates the JSON. The store also receives the current secrets alongside the
        // package.
        await commands.WaitAsync(); try { Idle();if(!configuration.AllowAuthoring)throw new InvalidOperationException("authoring_not_permitted");await store.SavePackageAsync(PackageJson.Import(json),Secrets());} finally{commands.Release();}
    }
    public async Task<TestCase> VariationAsync(string runId, string caseId, string requestJson, string title)
    {
        // The variation gets a new ID, keeps the source as its parent, and is inserted directly
        // after the source. The whole package is validated before saving. Because the package
        // changes, earlier preparations for this run become stale.
        await commands.WaitAsync(); try { Idle(); if(!configuration.AllowAuthoring)throw new InvalidOperationException("authoring_not_permitted");var run=await GetRunAsync(runId);if(run.FinishedAt!=null)throw new InvalidOperationException("run_finished");var source=run.Package.Cases.Single(c=>c.Id==caseId);var variation=source with { Id=Guid.NewGuid().ToString("N"),ParentId=source.Id,Title=title,Request=PackageJson.Read<RequestDefinition>(requestJson) };variation=PackageJson.Clone(new TestPackage{Cases=[variation],Queries=run.Package.Queries}).Cases[0];run.Package.Cases.Insert(run.Package.Cases.IndexOf(source)+1,variation);PackageJson.Validate(run.Package);await coordinator.SaveAsync(run);return variation;} finally{commands.Release();}
    }
    /// <summary>
    /// An unset connection variable becomes an empty connection string.
    /// </summary>
    private IReadOnlyList<DatabaseConnectionProfile> Databases() => configuration.Databases.Select(d => new DatabaseConnectionProfile(d.Alias, d.Provider, EnvironmentValue(d.ConnectionEnvironmentVariable) ?? "",true)).ToList();
    /// <summary>
    /// A query passes only when saved queries are enabled and a configured query has the same ID
    /// and the same fingerprint. A package query with edited text is therefore refused even when
    /// its ID matches.
    /// </summary>
    private void QueryAllowed(QueryDefinition query) { if(!configuration.AllowSavedQueries||!configuration.SavedQueries.Any(q=>q.Id==query.Id&&DatabaseQueries.Fingerprint(q)==DatabaseQueries.Fingerprint(query)))throw new InvalidOperationException("query_not_permitted"); }
    public async Task<QueryEvidence> QueryAsync(string runId,string queryId,CancellationToken token=default)
    {
        // Single throws if the query ID or its connection alias is missing. The evidence is saved
        // under "query:" plus its ID, so PrepareAsync can use it as a fixture.
        await commands.WaitAsync(); try { Idle(); var run=await GetRunAsync(runId);var query=run.Package.Queries.Single(q=>q.Id==queryId);QueryAllowed(query);var evidence=await new DatabaseQueries(new DatabaseExecutor()).ExecuteAsync(query,Databases().Single(d=>d.Alias==query.ConnectionRef),token);await store.SaveOperationAsync("query:"+evidence.Id,PackageJson.Write(evidence));return evidence;} finally{commands.Release();}
    }
    public async Task VerifyAsync(string runId,string attemptId,CancellationToken token)
    {
        // Every plan's query is checked before any verification runs, so one unapproved query
        // blocks them all.
        await commands.WaitAsync(token); try { Idle();var run=await GetRunAsync(runId);var attempt=run.Attempts.Single(a=>a.Id==attemptId);foreach(var plan in attempt.DatabasePlans)QueryAllowed(plan.Query);await coordinator.VerifyDatabaseAsync(run,attempt,new DatabaseQueries(new DatabaseExecutor()),Databases(),token);} finally{commands.Release();}
    }
    public async Task FinishAsync(string runId)
    {
        // Restoration runs first, and FinishedAt is set only if it succeeds. The ??= keeps the
        // first finish time when FinishAsync is called again.
        await commands.WaitAsync(); try { Idle();var run=await GetRunAsync(runId);await RestoreEnvironmentCoreAsync(run,default);run.FinishedAt??=DateTimeOffset.UtcNow;await coordinator.SaveAsync(run);} finally{commands.Release();}
    }
    public async Task AssessAsync(string runId, string attemptId, string reviewer, Verdict verdict, string reason)
    {
        await commands.WaitAsync(); try { Idle(); var run=await GetRunAsync(runId);await coordinator.AssessAsync(run,run.Attempts.Single(a=>a.Id==attemptId),reviewer,verdict,reason,Secrets()); } finally { commands.Release(); }
    }
    /// <summary>
    /// Cancels every tracked task and waits for all of them before disposing their sources, the
    /// store and the semaphore.
    /// </summary>
    public async ValueTask DisposeAsync(){foreach(var a in active.Values)a.Cancel.Cancel();await Task.WhenAll(active.Values.Select(a=>a.Task));foreach(var a in active.Values)a.Cancel.Dispose();store.Dispose();commands.Dispose();}

    /// <summary>
    /// Used for token and connection-string fingerprints, so the raw values are never stored in
    /// recovery entries.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
    private async Task<List<EnvironmentEntry>> EnvironmentEntries()
    {
        // Off Windows there are never any entries, so restore loops and environment checks find
        // nothing outstanding.
        if (!OperatingSystem.IsWindows()) return [];
        return await new ProtectedProfileStore(Path.Combine(configuration.Workspace, "Preparation")).LoadAsync<List<EnvironmentEntry>>() ?? [];
    }
    private Task SaveEnvironment(List<EnvironmentEntry> entries) => OperatingSystem.IsWindows()
        ? new ProtectedProfileStore(Path.Combine(configuration.Workspace, "Preparation")).SaveAsync(entries)
        : throw new InvalidOperationException("preparation_not_permitted");
    /// <summary>
    /// Rebuilds the target for a recovery entry and rechecks that it is still permitted. It is used
    /// for apply, for restore and, in EnsureEnvironmentAsync, purely as a check.
    /// </summary>
    private IPreparationTarget EnvironmentTarget(PreparationRecovery entry)
    {
        var plan = entry.Plan;
        if (plan.Kind == PreparationKind.DatabaseValue)
        {
            // The database must still match on alias and provider and must still allow
            // preparation.
            var database = configuration.Databases.SingleOrDefault(d => d.Alias == plan.ConnectionRef && d.Provider == plan.Provider && d.AllowPreparation) ?? throw new InvalidOperationException("preparation_not_permitted");
            var connection = EnvironmentValue(database.ConnectionEnvironmentVariable) ?? "";
            // If the connection string is unset or has changed since the entry was recorded, the
            // fingerprint differs and both apply and restore are refused.
            if (connection.Length == 0 || Hash(connection) != entry.ConnectionFingerprint) throw new InvalidOperationException("preparation_target_changed");
            return new DatabasePreparationTarget(new(database.Alias, database.Provider, connection, false));
        }
        if (!configuration.AllowHttp) throw new InvalidOperationException("http_not_permitted");
        // The capture and update requests each receive the same checks that PrepareAsync applies.
        foreach (var request in new[] { plan.CaptureRequest, plan.UpdateRequest })
        {
            Target(RequestUrls.Resolve(entry.BaseUrl, request));
            if (request.FollowRedirects || request.ProxyUrl.Length > 0 || request.ClientCertificateThumbprint.Length > 0 || request.Headers.Any(h => h.Enabled && h.Name.Equals("Host", StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("target_not_permitted");
        }
        // The resolver ignores its second argument and resolves only by alias. HTTP evidence is
        // appended to the entry's own list.
        return new ApiPreparationTarget(entry.BaseUrl, new HttpTransport(10 * 1024 * 1024), (alias, _) => Identity(alias), evidence => entry.HttpEvidence.Add(evidence));
    }
    public async Task<object> ListPreparationsAsync()
    {
        // Does not call Idle, so preparations can be listed while an execution is running.
        await commands.WaitAsync(); try { return (await EnvironmentEntries()).Select(e => new { RunId = e.RunId, operationId = e.Recovery.Id, caseId = e.Recovery.CaseId, status = e.Recovery.Status }).ToArray(); } finally { commands.Release(); }
    }
    public async Task<object> PrepareEnvironmentAsync(string runId, string caseId, string operationId, CancellationToken token)
    {
        await commands.WaitAsync(token); try
        {
            // A UUID operation ID makes the call repeatable. An existing entry returns its status,
            // but only when the run and case are the same.
            Idle(); if (!configuration.AllowPreparation || !OperatingSystem.IsWindows()) throw new InvalidOperationException("preparation_not_permitted"); if (!Guid.TryParse(operationId, out _)) throw new InvalidDataException("Use a UUID operation ID.");
            var entries = await EnvironmentEntries(); var matching = entries.SingleOrDefault(e => e.Recovery.Id == operationId); if (matching is not null)
            {
                if (matching.RunId != runId || matching.Recovery.CaseId != caseId) throw new InvalidOperationException("stale_preparation");
                return new { operationId, state = matching.Recovery.Status };
            }
            var run = await GetRunAsync(runId); if (run.FinishedAt is not null) throw new InvalidOperationException("run_finished");
            var test = run.Package.Cases.Single(c => c.Id == caseId); var plan = test.Preparation ?? throw new InvalidOperationException("preparation_required"); Preparations.Validate(plan);
            // The plan must equal an approved plan as serialised JSON, so any difference in a
            // field rejects it.
            if (!configuration.ApprovedPreparations.Any(p => PackageJson.Write(p) == PackageJson.Write(plan))) throw new InvalidOperationException("preparation_not_permitted");
            // For an API plan that requires a fresh login, the case's own identity may not perform
            // either preparation request.
            if (plan.RequireFreshLogin && plan.Kind == PreparationKind.ApiValue && new[] { plan.CaptureRequest.IdentityRef, plan.UpdateRequest.IdentityRef }.Contains(test.Request.IdentityRef)) throw new InvalidOperationException("preparation_not_permitted");
            var identity = await Identity(test.Request.IdentityRef);
            var beforeResolution = plan;
            plan = await IdentityBindings.ResolveAsync(plan, Identity);
            // If the identity already satisfies the resolved permission plan and belongs to the
            // same account, nothing is changed. A failed account check falls through to a real
            // preparation.
            if (PermissionIdentity.Matches(plan, identity))
            {
                try { await IdentityBindings.CheckSameAccountAsync(beforeResolution, identity, Identity); return new { operationId, state = "identity_ready", identity.Alias }; }
                catch (InvalidOperationException) { }
            }
            // A new preparation cannot start while any earlier entry, from any run, is unrestored.
            if (entries.Any(e => e.Recovery.Status != "restored")) throw new InvalidOperationException("restoration_required");
            var database = configuration.Databases.SingleOrDefault(d => d.Alias == plan.ConnectionRef);
            // PreviousTokenHash lets EnsureEnvironmentAsync require a different token later on.
            // Without a matching database, the fingerprint is the hash of an empty string.
            var recovery = new PreparationRecovery { Id = operationId, RunId = runId, CaseId = caseId, PackageId = run.Package.Id, BaseUrl = run.BaseUrl, IdentityRef = identity.Alias, PreviousTokenHash = Hash(identity.Secret), Plan = PackageJson.Clone(plan), ConnectionFingerprint = Hash(database is null ? "" : EnvironmentValue(database.ConnectionEnvironmentVariable) ?? "") };
            var target = EnvironmentTarget(recovery);
            // The original value is read before anything changes, because restoration writes it
            // back.
            recovery = recovery with { OriginalJson = await target.ReadAsync(plan, token) };
            entries.Add(new(runId, recovery));
            (run.PreparationLog ??= []).Add(Preparations.Audit(recovery));
            await coordinator.SaveAsync(run);
            // Apply receives a callback that persists all entries. On failure, apply_failed is
            // logged and the exception is rethrown.
            try { await Preparations.ApplyAsync(recovery, target, () => SaveEnvironment(entries), token); }
            catch (Exception) { run.PreparationLog.Add(Preparations.Audit(recovery) with { Status = "apply_failed" }); await coordinator.SaveAsync(run); throw; }
            run.PreparationLog.Add(Preparations.Audit(recovery)); await coordinator.SaveAsync(run);
            return new { operationId, recovery.Status, requiresFreshLogin = plan.RequireFreshLogin };
        }
        finally { commands.Release(); }
    }
    public async Task RestoreEnvironmentAsync(string runId, CancellationToken token)
    {
        await commands.WaitAsync(token); try { Idle(); await RestoreEnvironmentCoreAsync(await GetRunAsync(runId), token); } finally { commands.Release(); }
    }
    private async Task RestoreEnvironmentCoreAsync(TestRun run, CancellationToken token)
    {
        var entries = await EnvironmentEntries();
        // Restores in reverse, newest first, so stacked changes to the same value unwind
        // correctly. The first failure logs restoration_failed and stops, leaving the remaining
        // entries unrestored.
        foreach (var entry in entries.Where(e => e.RunId == run.Id && e.Recovery.Status != "restored").Reverse())
        {
            var recovery = entry.Recovery; try { await Preparations.RestoreAsync(recovery, EnvironmentTarget(recovery), () => SaveEnvironment(entries), token); }
            catch { (run.PreparationLog ??= []).Add(Preparations.Audit(recovery) with { Status = "restoration_failed" }); await coordinator.SaveAsync(run); throw; }
            (run.PreparationLog ??= []).Add(Preparations.Audit(recovery)); await coordinator.SaveAsync(run);
        }
    }
    private async Task EnsureEnvironmentAsync(TestRun run, TestCase test, IdentitySession identity)
    {
        // Outstanding entries are those not restored, other than applied permission plans. Any
        // outstanding entry that is not this case's own blocks execution. A permission plan needs
        // only a matching identity. Other plans need an applied entry with the same base URL and
        // plan JSON, plus a still-valid target. A fresh login needs the same alias and a token
        // whose hash differs from the recorded one. A claim check decodes the token's second
        // segment from base64url: a 22-character segment is padded to (22+3)/4*4 = 24 characters.
        // Any decoding or comparison failure becomes authentication_required.
        var entries=(await EnvironmentEntries()).Where(e=>e.Recovery.Status!="restored"&&(e.Recovery.Status!="applied"||!PermissionIdentity.IsPermissionPlan(e.Recovery.Plan))).ToList(); var match=entries.SingleOrDefault(e=>e.RunId==run.Id&&e.Recovery.CaseId==test.Id); if(entries.Any(e=>e!=match))throw new InvalidOperationException("restoration_required"); if(test.Preparation is null)return; await IdentityBindings.CheckSameAccountAsync(test.Preparation,identity,Identity); test=test with {Preparation=await IdentityBindings.ResolveAsync(test.Preparation,Identity)}; if(PermissionIdentity.IsPermissionPlan(test.Preparation)){ if(PermissionIdentity.Matches(test.Preparation,identity))return; throw new InvalidOperationException("authentication_required: named identity needs the expected permission claim and an unexpired JWT"); } var recovery=match?.Recovery; if(recovery is null||recovery.Status!="applied"||recovery.BaseUrl!=run.BaseUrl||PackageJson.Write(recovery.Plan)!=PackageJson.Write(test.Preparation))throw new InvalidOperationException("preparation_required"); EnvironmentTarget(recovery); if(!recovery.Plan.RequireFreshLogin)return; if(identity.Alias!=recovery.IdentityRef||string.IsNullOrWhiteSpace(identity.Secret)||Hash(identity.Secret)==recovery.PreviousTokenHash)throw new InvalidOperationException("authentication_required"); if(recovery.Plan.JwtClaim.Length==0)return; try{var pieces=identity.Secret.Split('.')[1].Replace('-','+').Replace('_','/');using var document=JsonDocument.Parse(Convert.FromBase64String(pieces.PadRight((pieces.Length+3)/4*4,'=')));var value=document.RootElement.GetProperty(recovery.Plan.JwtClaim);if(!Preparations.Equal(value.ValueKind==JsonValueKind.String?value.GetString()!:value.GetRawText(),recovery.Plan.ValueJson))throw new InvalidDataException();}catch{throw new InvalidOperationException("authentication_required");}
    }
    /// <summary>
    /// Ties a recovery entry to its run so restoration can filter by run ID.
    /// </summary>
    private sealed record EnvironmentEntry(string RunId, PreparationRecovery Recovery);
}
