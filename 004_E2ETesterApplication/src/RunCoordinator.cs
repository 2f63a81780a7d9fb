/*
 * Coordinates a test run from start to finish: it validates and starts a run from a package,
 * reopens a saved run, sends a case's request through the transport, runs database checks (with
 * optional polling) and records manual assessments. AssessAsync, ResumeAsync, ExecuteAsync,
 * VerifyDatabaseAsync and AttachDatabaseEvidenceAsync each take a one-slot semaphore without
 * waiting, so a second overlapping call throws instead of queueing; StartAsync and SaveAsync do
 * not take it. Changes are applied to the in-memory run first and then written to the store. When
 * the save that adds an attempt, evidence item or assessment fails, that item is removed again so
 * memory matches the last stored state. Recalculate rebuilds database check results and the
 * attempt verdict after every evidence or response change.
 */
using E2ETester.Core;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace E2ETester.Application;

public sealed class RunCoordinator(IRunStore store, IHttpTransport transport)
{
    /// <summary>
    /// One permit shared by every guarded operation; WaitAsync(0) returns false at once when the
    /// permit is taken, which the callers turn into an "already running" error.
    /// </summary>
    private readonly SemaphoreSlim execution = new(1, 1);

    /// <summary>
    /// Builds an assessment that also records the attempt's current automated verdict and an
    /// evidence hash, appends it to the attempt, saves the run, and removes it again if that save
    /// throws.
    /// </summary>
    public async Task<ManualAssessment> AssessAsync(TestRun run, Attempt attempt, string reviewer, Verdict verdict, string reason, IEnumerable<string>? sessionSecrets = null)
    {
        if (!await execution.WaitAsync(0)) throw new InvalidOperationException("Wait for the current operation before assessing an attempt.");
        try
        {
            EnsureCanAttach(run, attempt);
            // Enum.IsDefined rejects integers cast to Verdict that match no named member.
            if (!Enum.IsDefined(verdict)) throw new InvalidDataException("Choose PASS, FAIL or INCONCLUSIVE.");
            reviewer = reviewer.Trim();
            reason = reason.Trim();
            // Lengths are checked after trimming, so a whitespace-only reviewer or reason becomes
            // length 0 and is rejected, while "  ab  " counts as 2 characters.
            if (reviewer.Length is < 1 or > 120 || reason.Length is < 1 or > 4000) throw new InvalidDataException("Enter a reviewer (1–120 characters) and a reason (1–4,000 characters).");
            // Manual assessments do not consume sessionSecrets.
            var assessment = new ManualAssessment(
                Guid.NewGuid().ToString("N"),
                DateTimeOffset.UtcNow,
                reviewer,
                verdict,
                reason,
                attempt.Verdict,
                ManualAssessments.EvidenceHash(attempt),
                "self_declared");
            attempt.ManualAssessments.Add(assessment);
            // Rolling back on a failed save keeps the in-memory attempt from showing an assessment
            // the store never received.
            try { await store.SaveAsync(run); }
            catch { attempt.ManualAssessments.Remove(assessment); throw; }
            return assessment;
        }
        finally { execution.Release(); }
    }

    /// <summary>
    /// Not guarded by the semaphore. Rejects an invalid package or base URL before anything is
    /// created, then saves the new run once.
    /// </summary>
    public async Task<TestRun> StartAsync(TestPackage package, string baseUrl)
    {
        PackageJson.Validate(package);
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https") || url.UserInfo.Length > 0 || url.Query.Length > 0 || url.Fragment.Length > 0)
            throw new InvalidDataException("Base URL must be HTTP(S) without credentials, query parameters or fragments.");
        // The run keeps its own clone of the package, so later edits to the caller's object do not
        // change it. PackageHash is the SHA-256 of the serialized clone, written as 64 uppercase
        // hex characters.
        var run = new TestRun { Package = PackageJson.Clone(package), BaseUrl = baseUrl,
            PackageHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(PackageJson.Write(PackageJson.Clone(package))))) };
        await store.SaveAsync(run);
        return run;
    }
    /// <summary>
    /// Passes straight to the store without taking the semaphore.
    /// </summary>
    public Task SaveAsync(TestRun run) => store.SaveAsync(run);
    /// <summary>
    /// With no id the store's latest run is loaded; loading a specific id needs a store that also
    /// implements IRunHistoryStore, otherwise NotSupportedException is thrown.
    /// </summary>
    public async Task<TestRun?> ResumeAsync(string? id = null)
    {
        if (!await execution.WaitAsync(0)) throw new InvalidOperationException("Wait for the current request before opening a saved run.");
        try
        {
            var run = id is null ? await store.LoadLatestAsync()
                : store is IRunHistoryStore history ? await history.LoadAsync(id)
                : throw new NotSupportedException("This store does not support run history.");
        if (run is null) return null;
        // Attempts still marked Running when the run is reopened are closed as Interrupted and
        // Inconclusive rather than sent again, because whether the earlier request reached the
        // server is unknown.
        foreach (var interrupted in run.Attempts.Where(a => a.State == AttemptState.Running))
        {
            interrupted.State = AttemptState.Interrupted;
            interrupted.FinishedAt = DateTimeOffset.UtcNow;
            interrupted.Verdict = Verdict.Inconclusive;
            interrupted.Response = new ResponseSnapshot { ErrorCode = "interrupted", Error = "The application stopped. Delivery is unknown; the request was not replayed." };
        }
        foreach (var attempt in run.Attempts)
        {
            for (var i = 0; i < attempt.DatabaseEvidence.Count; i++)
            {
                // Only evidence whose error code is still "running" is rewritten. This is the
                // placeholder that VerifyDatabaseAsync saves before each query.
                if (attempt.DatabaseEvidence[i].Result.ErrorCode != "running") continue;
                var interrupted = attempt.DatabaseEvidence[i] with { Result = attempt.DatabaseEvidence[i].Result with { ErrorCode = "interrupted", Error = "Verification was interrupted and was not replayed." } };
                var plan = attempt.DatabasePlans.FirstOrDefault(p => p.Check.Id == interrupted.CheckId);
                // The interrupted evidence is reassessed against its check when the attempt still
                // has a matching plan; without one, the old assessment is kept.
                var assessment = plan is null ? interrupted.Assessment : DatabaseQueries.Assess(plan.Check, interrupted);
                attempt.DatabaseEvidence[i] = interrupted with { Assessment = assessment };
            }
            // Every attempt is recalculated, not only those changed above, so all verdicts follow
            // the current Recalculate rules before the run is saved.
            Recalculate(attempt);
        }
        await store.SaveAsync(run);
        return run;
        }
        finally { execution.Release(); }
    }

    // Pure-ish validation helpers make prerequisite decisions testable without UI automation.
    public static List<ExecutionBlocker> Prerequisites(IReadOnlyList<TestCase> cases, IReadOnlyList<Attempt> attempts, TestCase baseline,
        string requiredIdentityRef, IdentitySession identity, FixtureSelection? fixture, IReadOnlyList<QueryDefinition> queries,
        bool preparationConfirmed, bool bypassPrerequisites)
    {
        // Collects every blocker instead of stopping at the first. ExecuteAsync reports only the
        // first one, so the order in which blockers are added sets which message the tester sees.
        var blockers = new List<ExecutionBlocker>();
        var setup = cases.FirstOrDefault(c => c.Kind == TestStepKind.SwaggerAuthentication);
        // Sign-in and remote-IP gating applies only when the package has a Swagger sign-in case,
        // the tester has not bypassed prerequisites, and the case being run is not the sign-in
        // case itself.
        if (!bypassPrerequisites && setup is not null && !string.Equals(baseline.Id, setup.Id, StringComparison.Ordinal))
        {
            if (Outcomes.ForAttempt(attempts.LastOrDefault(a => a.CaseId == setup.Id)) != Verdict.Pass)
                blockers.Add(new ExecutionBlocker("sign-in-step", "Complete the Swagger sign-in step first.", setup.Id));

            // The remote-IP validation case is the case directly after the sign-in case in package
            // order. For cases [A, SignIn, B, C] it is B.
            var validation = cases.SkipWhile(c => c.Id != setup.Id).Skip(1).FirstOrDefault();
            if (validation is not null && !string.Equals(baseline.Id, validation.Id, StringComparison.Ordinal))
            {
                var attempt = attempts.LastOrDefault(a => a.CaseId == validation.Id);
                // Validation must have passed and must not have started before the latest sign-in
                // attempt finished. If either timestamp is missing, the lifted comparison is false
                // and only the pass check applies. A validation started at 10:00 after a sign-in
                // that finished at 10:05 is blocked.
                if (Outcomes.ForAttempt(attempt) != Verdict.Pass || attempt?.StartedAt < attempts.LastOrDefault(a => a.CaseId == setup.Id)?.FinishedAt)
                    blockers.Add(new ExecutionBlocker("remote-ip-step", "Complete remote-IP validation before running the suite.", validation.Id));
            }
        }
        // Permission cases normally wait until privileged SQL has been run outside this non-mutating tool.
        // A tester may deliberately bypass it only after explicitly confirming the fixture/permission state, and
        // authentication availability is still checked by the send path below.
        if (baseline.Preparation is not null && !preparationConfirmed && !PermissionIdentity.Matches(baseline.Preparation, identity))
            blockers.Add(new ExecutionBlocker("preparation", "This case requires explicit preparation in the desktop app before execution. Automated execution of preparation changes is not enabled.", null));

        // The sign-in case returns here with identity checks only; the fixture checks below never
        // apply to it.
        if (baseline.Kind == TestStepKind.SwaggerAuthentication)
        {
            if (!string.Equals(identity.Alias, requiredIdentityRef, StringComparison.Ordinal)) blockers.Add(new ExecutionBlocker("identity-mismatch", $"The sign-in step requires identity '{requiredIdentityRef}', but '{identity.Alias}' is selected.", null));
            if (identity.Kind != AuthKind.Bearer) blockers.Add(new ExecutionBlocker("identity-kind", $"Choose Bearer authentication for identity '{identity.Alias}' to complete the Swagger sign-in step.", null));
            if (string.IsNullOrWhiteSpace(identity.Secret)) blockers.Add(new ExecutionBlocker("token-missing", $"No bearer token is available for identity '{identity.Alias}'. In Swagger, read the authorized token and choose Use token for selected identity.", null));
            return blockers;
        }

        if (baseline.FixtureRequired && fixture is null) blockers.Add(new ExecutionBlocker("fixture-required", "This case requires a database fixture. Select a fixture or turn off Require fixture before sending.", null));
        if (baseline.FixtureQueryId.Length > 0 && fixture is not null)
        {
            // Single throws if the fixture query id is missing from the package or appears more
            // than once.
            var query = queries.Single(q => q.Id == baseline.FixtureQueryId);
            // The selected fixture counts as stale unless it came from the same query id, SQL
            // text, connection and provider as the case's saved query.
            if (fixture.Evidence.Query.Id != query.Id || fixture.Evidence.Query.Sql != query.Sql || fixture.Evidence.Query.ConnectionRef != query.ConnectionRef || fixture.Evidence.Query.Provider != query.Provider)
                blockers.Add(new ExecutionBlocker("fixture-stale", "Load and select a fixture from the case's saved query before sending.", null));
        }
        return blockers;
    }

    /// <summary>
    /// Sends one case's request and records it as a new attempt. The sign-in case is recorded
    /// without any HTTP call.
    /// </summary>
    public async Task<Attempt> ExecuteAsync(TestRun run, TestCase baseline, RequestDefinition draft, List<Assertion> assertions,
        IdentitySession identity, CancellationToken cancellationToken, FixtureSelection? fixture = null, string? executionId = null,
        bool preparationConfirmed = false, bool bypassPrerequisites = false, bool applicabilityConfirmed = false,
        IReadOnlyList<string>? applicabilityIssues = null)
    {
        // The token is passed so a request that is already cancelled fails here before any state
        // is touched.
        if (!await execution.WaitAsync(0, cancellationToken)) throw new InvalidOperationException("A request is already running.");
        try
        {
        // A repeated call with the same execution id returns the attempt already recorded, so a
        // retried send does not add a second attempt or send again.
        if (executionId is not null && run.Attempts.FirstOrDefault(a => a.ExecutionId == executionId) is { } existing) return existing;
        // A request cancelled while its completed attempt is being saved may settle in the
        // background after the tester has intentionally switched runs. That attempt must update
        // its original run, never the next current one.
        if (run.FinishedAt is not null) throw new InvalidOperationException("This run is finished. Start a new run to execute more tests.");
        // A detail panel can be converted or reloaded while the request awaits the transport.
        // Re-checking membership prevents a stale panel from appending an impossible attempt.
        if (!run.Package.Cases.Any(c => c.Id == baseline.Id)) throw new InvalidOperationException("The case does not belong to this run.");
        // Cases with applicability conditions require explicit confirmation even when
        // prerequisites are bypassed; listed issues block the send only if the tester has not
        // chosen to bypass.
        if (baseline.AppliesWhen?.Count > 0 && !applicabilityConfirmed) throw new InvalidOperationException("Review tester applicability before execution.");
        if (applicabilityIssues?.Count > 0 && !bypassPrerequisites) throw new InvalidOperationException("This case does not apply: " + string.Join(" ", applicabilityIssues));
        if (Prerequisites(run.Package.Cases, run.Attempts, baseline, draft.IdentityRef, identity, fixture, run.Package.Queries, preparationConfirmed, bypassPrerequisites).FirstOrDefault() is { } blocker)
            throw new InvalidOperationException(blocker.Message);
        // The sign-in step only records that a bearer token is available; Prerequisites has
        // already rejected a wrong alias, a non-bearer kind or an empty secret.
        if (baseline.Kind == TestStepKind.SwaggerAuthentication)
        {
            var auth = new Attempt { ExecutionId = executionId, CaseId = baseline.Id, CaseTitle = baseline.Title, IdentityAlias = identity.Alias, AuthKind = identity.Kind,
                Request = PackageJson.Clone(new RequestDefinition { Url = baseline.Request.Url, IdentityRef = identity.Alias }),
                Checks = [new CheckResult("authentication-token", true, Verdict.Pass, "Bearer token available", "Token supplied", "No API request sent. Token availability only; the next remote-IP request validates server access.")] };
            if (applicabilityIssues?.Count > 0) auth.Changes.Add(new FieldChange("execution.applicability", string.Join(" ", applicabilityIssues), "Tester explicitly chose Run anyway; expected results unchanged."));
            if (bypassPrerequisites) auth.Changes.Add(new FieldChange("execution.prerequisites", "Normal flow requirements", "Tester explicitly chose Run anyway; authentication availability still verified."));
            run.Attempts.Add(auth);
            // The attempt is saved once before it is marked completed and again afterwards. If
            // only the first save fails, the attempt is removed again.
            try { await store.SaveAsync(run); }
            catch { run.Attempts.Remove(auth); throw; }
            auth.State = AttemptState.Completed; auth.FinishedAt = DateTimeOffset.UtcNow; Recalculate(auth);
            await store.SaveAsync(run);
            return auth;
        }
        // The row is selected on the caller's fixture evidence before the clone, so the clone
        // stored on the attempt already carries that selection.
        if (baseline.FixtureQueryId.Length > 0 && fixture is not null) DatabaseQueries.SelectFixture(fixture.Evidence, fixture.RowIndex);
        fixture = fixture is null ? null : PackageJson.Clone(fixture);
        // Snapshot the editor's unsaved UI model at send time: queries and rows left outside
        // ObservableCollections may change while this asynchronous request is in flight.
        var frozen = ValueBindings.Request(draft, fixture, run, bypassPrerequisites ? GuidedActionBindings.Defaults(draft, run) : null);
        // The expected request is the unbound baseline when prerequisites are bypassed, or when no
        // fixture is selected but the baseline needs one; otherwise it is the baseline bound with
        // the same fixture, so the diff below shows only the tester's own edits.
        var expected = bypassPrerequisites || fixture is null && ValueBindings.RequiresFixture(baseline.Request) ? PackageJson.Clone(baseline.Request) : ValueBindings.Request(baseline.Request, fixture, run);
        var frozenAssertions = PackageJson.Clone(assertions);
        // The frozen request and assertions are validated as a one-case package, which reuses
        // package-level rules for queries, fixtures and database checks.
        PackageJson.Validate(new TestPackage { SchemaVersion = run.Package.SchemaVersion, Queries = run.Package.Queries, Cases = [new TestCase { Request = frozen, Assertions = frozenAssertions, FixtureQueryId = baseline.FixtureQueryId, FixtureRequired = baseline.FixtureRequired, DatabaseChecks = baseline.DatabaseChecks }] });
        if (identity.Alias != frozen.IdentityRef) throw new InvalidOperationException("Select the identity required by this request.");
        if (identity.Kind != AuthKind.None && string.IsNullOrWhiteSpace(identity.Secret)) throw new InvalidOperationException($"Identity '{identity.Alias}' has no token. Choose the identity you signed in with in Auth, or sign in for this identity.");
        // The header that would clash is Authorization for bearer identities and the identity's
        // own header name otherwise; names are compared case-insensitively and only enabled
        // headers count.
        if (identity.Kind != AuthKind.None && frozen.Headers.Any(f => f.Enabled && f.Name.Equals(identity.Kind == AuthKind.Bearer ? "Authorization" : identity.HeaderName, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("The identity and request both set the authentication header. Disable the manual header or select no authentication.");
        var url = RequestUrls.Resolve(run.BaseUrl, frozen);
        // Each database plan stores clones of its check and query, so later package edits cannot
        // change how this attempt is verified.
        var attempt = new Attempt { ExecutionId = executionId, CaptureSources = frozen.CaptureSources, CaseId = baseline.Id, CaseTitle = baseline.Title,
            IdentityAlias = identity.Alias, AuthKind = identity.Kind, VerifiedIdentity = identity.Verified, EffectiveUrl = url.AbsoluteUri, Request = PackageJson.Clone(frozen),
            Changes = Differences(PackageJson.Clone(expected), PackageJson.Clone(frozen)), Assertions = frozenAssertions, Fixture = fixture,
            DatabasePlans = [.. baseline.DatabaseChecks.Select(check => new DatabaseCheckPlan(PackageJson.Clone(check), PackageJson.Clone(run.Package.Queries.Single(q => q.Id == check.QueryId))))] };
        if (applicabilityIssues?.Count > 0) attempt.Changes.Add(new FieldChange("execution.applicability", string.Join(" ", applicabilityIssues), "Tester explicitly chose Run anyway; expected results unchanged."));
        if (bypassPrerequisites) attempt.Changes.Add(new FieldChange("execution.prerequisites", "Normal flow requirements", "Tester explicitly chose Run anyway; prior-case prerequisites bypassed. Available response source IDs are recorded in captureSources."));
        run.Attempts.Add(attempt);
        // The attempt is saved before the request goes out, so a record exists even if the send
        // never returns. A failed save removes it and nothing is sent.
        try { await store.SaveAsync(run); }
        catch { run.Attempts.Remove(attempt); throw; }
        // Set after attempt.Request was cloned, so only the request handed to the transport
        // carries the run's session scope.
        frozen.SessionScope = run.Id;
        var response = await transport.SendAsync(frozen, url, identity, cancellationToken);
        attempt.Response = PackageJson.Clone(response);
        attempt.Checks = Assertions.Evaluate(frozenAssertions, response);
        // A transport "cancelled" error code marks the attempt Cancelled; every other response,
        // including errors, marks it Completed.
        attempt.State = response.ErrorCode == "cancelled" ? AttemptState.Cancelled : AttemptState.Completed;
        Recalculate(attempt);
        attempt.FinishedAt = DateTimeOffset.UtcNow;
        // Unlike the first save, a failure here is not rolled back: the attempt stays in memory
        // with its response.
        await store.SaveAsync(run);
        return attempt;
        }
        finally { execution.Release(); }
    }

    /// <summary>
    /// Lists field-level changes from original to current, with values compared as strings.
    /// Non-string fields go through ToString, and multipart parts through their serialized JSON.
    /// </summary>
    public static List<FieldChange> Differences(RequestDefinition original, RequestDefinition current)
    {
        var changes = new List<FieldChange>();
        // A change is recorded only when the two strings differ, using ordinal comparison, so
        // unchanged fields add nothing.
        void Add(string path, string left, string right) { if (left != right) changes.Add(new FieldChange(path, left, right)); }
        Add("method", original.Method, current.Method); Add("url", original.Url, current.Url); Add("body", original.Body, current.Body);
        Add("sendBody", original.SendBody.ToString(), current.SendBody.ToString());
        Add("contentType", original.ContentType, current.ContentType); Add("identity", original.IdentityRef, current.IdentityRef);
        Add("timeoutSeconds", original.TimeoutSeconds.ToString(), current.TimeoutSeconds.ToString());
        Add("bodyKind", original.BodyKind.ToString(), current.BodyKind.ToString());
        Add("parts", PackageJson.Write(original.Parts), PackageJson.Write(current.Parts));
        Add("useCookies", original.UseCookies.ToString(), current.UseCookies.ToString());
        Add("httpVersion", original.HttpVersion, current.HttpVersion);
        Add("proxyUrl", original.ProxyUrl, current.ProxyUrl);
        Add("clientCertificateThumbprint", original.ClientCertificateThumbprint, current.ClientCertificateThumbprint);
        Add("followRedirects", original.FollowRedirects.ToString(), current.FollowRedirects.ToString());
        Add("maxRedirects", original.MaxRedirects.ToString(), current.MaxRedirects.ToString());
        foreach (var (path, before, after) in new[] { ("headers", original.Headers, current.Headers), ("query", original.Query, current.Query) }) {
            // Headers and query fields are matched by Id. An edited field is reported under its
            // Id, for example "headers.h1.value" from "a" to "b", while an added or removed field
            // is reported under its Name with "<absent>" or "<removed>" as the missing side.
            foreach (var field in after) { var previous = before.FirstOrDefault(f => f.Id == field.Id); if (previous is null) changes.Add(new FieldChange($"{path}.{field.Name}", "<absent>", field.Value)); else { Add($"{path}.{field.Id}.name", previous.Name, field.Name); Add($"{path}.{field.Id}.value", previous.Value, field.Value); Add($"{path}.{field.Id}.enabled", previous.Enabled.ToString(), field.Enabled.ToString()); } }
            foreach (var field in before.Where(f => after.All(r => r.Id != f.Id))) changes.Add(new FieldChange($"{path}.{field.Name}", field.Value, "<removed>"));
        }
        return changes;
    }

    /// <summary>
    /// Rebuilds the "db:" checks and the verdict from the current plans, evidence and response; it
    /// is safe to call repeatedly.
    /// </summary>
    public static void Recalculate(Attempt attempt)
    {
        // Preserve explicit manual/imported checks, but make automated database results replaceable.
        attempt.Checks.RemoveAll(c => c.Id.StartsWith("db:", StringComparison.Ordinal));
        // Each plan adds the assessment of its most recent evidence. If there is none, or it has
        // no assessment, a required-or-optional Inconclusive "Pending" placeholder is added
        // instead.
        foreach (var plan in attempt.DatabasePlans)
            attempt.Checks.Add(attempt.DatabaseEvidence.LastOrDefault(e => e.CheckId == plan.Check.Id)?.Assessment ??
                new CheckResult("db:" + plan.Check.Id, plan.Check.Required, Verdict.Inconclusive, plan.Check.ExpectedJson, "Pending", "Database verification has not run."));
        attempt.Verdict = Outcomes.Evaluate(attempt.Checks);
        // A transport error code caps the verdict at Inconclusive unless the checks already
        // failed, so an errored response is never reported as a pass.
        if (attempt.Response?.ErrorCode is not null && attempt.Verdict != Verdict.Fail) attempt.Verdict = Verdict.Inconclusive;
    }

    /// <summary>
    /// Runs each database plan in order. When a check has a poll timeout, it re-queries while the
    /// result is Fail, until the check passes, time runs out or the operation is cancelled.
    /// </summary>
    public async Task VerifyDatabaseAsync(TestRun run, Attempt attempt, DatabaseQueries queries, IReadOnlyList<DatabaseConnectionProfile> connections, CancellationToken cancellationToken)
    {
        if (!await execution.WaitAsync(0, cancellationToken)) throw new InvalidOperationException("An operation is already running.");
        try { EnsureCanAttach(run, attempt); foreach (var plan in attempt.DatabasePlans) {
            var timer = Stopwatch.StartNew();
            // The linked source limits only the waits between polls; the query itself receives the
            // outer token.
            using var poll = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (plan.Check.PollTimeoutSeconds > 0) poll.CancelAfter(TimeSpan.FromSeconds(plan.Check.PollTimeoutSeconds));
            do {
            // A "running" placeholder is saved before each query so that a crash leaves something
            // ResumeAsync can mark as interrupted. Each poll round saves a new placeholder.
            var pending = new QueryEvidence { Query = plan.Query, CheckId = plan.Check.Id, Purpose = "verification", Result = new QueryResult { ErrorCode = "running", Error = "Database verification started; no result has been recorded yet." } };
            pending = pending with { Assessment = DatabaseQueries.Assess(plan.Check, pending) };
            await AppendEvidenceAsync(run, attempt, pending);
            QueryEvidence evidence;
            try {
            var connection = connections.SingleOrDefault(c => c.Alias == plan.Query.ConnectionRef) ?? throw new InvalidOperationException("The required database connection profile is not configured.");
            // The response body is offered for bindings only when it was captured whole and
            // without a transport error.
            evidence = await queries.ExecuteAsync(plan.Query, connection, cancellationToken, attempt.Fixture, attempt.Response is { Truncated: false, ErrorCode: null } ? attempt.Response.Body : null);
            } catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException or System.Text.Json.JsonException) {
                evidence = new QueryEvidence { Query = plan.Query, Result = new QueryResult { ErrorCode = "prerequisite_unavailable", Error = "Configure the required connection and ensure response/fixture bindings are available." } };
            }
            // Copying the placeholder's Id lets the result replace that placeholder in the list
            // instead of adding another item.
            evidence = evidence with { Id = pending.Id, CheckId = plan.Check.Id, Purpose = "verification", Assessment = DatabaseQueries.Assess(plan.Check, evidence) };
            var index = attempt.DatabaseEvidence.FindIndex(e => e.Id == pending.Id);
            attempt.DatabaseEvidence[index] = evidence;
            Recalculate(attempt);
            try { await store.SaveAsync(run); }
            catch { attempt.DatabaseEvidence[index] = pending; Recalculate(attempt); throw; }
            if (plan.Check.PollTimeoutSeconds > 0 && evidence.Assessment?.Verdict == Verdict.Fail && !poll.IsCancellationRequested) {
                // With a 10-second timeout, 8.5 seconds elapsed and a 2000 ms interval, the next
                // wait is 1500 ms; at 10 seconds or more the loop stops.
                var remaining = TimeSpan.FromSeconds(plan.Check.PollTimeoutSeconds) - timer.Elapsed;
                if (remaining <= TimeSpan.Zero) break;
                try { await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(plan.Check.PollIntervalMilliseconds, remaining.TotalMilliseconds)), poll.Token); }
                catch (OperationCanceledException) { break; }
                continue;
            }
            // Any result other than Fail, or a check without polling, ends that plan after a
            // single query.
            break;
            } while (plan.Check.PollTimeoutSeconds > 0 && !poll.IsCancellationRequested);
            // Outer cancellation skips the remaining plans; a poll timeout affects only the
            // current plan.
            if (cancellationToken.IsCancellationRequested) break;
        } } finally { execution.Release(); }
    }

    public async Task AttachDatabaseEvidenceAsync(TestRun run, Attempt attempt, QueryEvidence evidence)
    {
        if (!await execution.WaitAsync(0)) throw new InvalidOperationException("An operation is already running.");
        // Attached evidence is stored with the purpose "exploration" and is not matched to any
        // plan's check id.
        try { EnsureCanAttach(run, attempt); var exploration = DatabaseQueries.SafeEvidence(evidence.Query, evidence.Result, "") with { Purpose = "exploration" };
            await AppendEvidenceAsync(run, attempt, exploration);
        } finally { execution.Release(); }
    }

    /// <summary>
    /// Evidence and assessments may be attached only to an attempt of this run that is no longer
    /// Running, and only while the run is unfinished.
    /// </summary>
    private static void EnsureCanAttach(TestRun run, Attempt attempt)
    {if (run.FinishedAt is not null) throw new InvalidOperationException("This run is finished; its report is immutable."); if (!run.Attempts.Contains(attempt) || attempt.State == AttemptState.Running) throw new InvalidOperationException("Select a completed attempt from this run.");}
    /// <summary>
    /// Callers hold the semaphore. The rollback removes the last item, which is correct only
    /// because no other append can happen between the add and the save.
    /// </summary>
    private async Task AppendEvidenceAsync(TestRun run, Attempt attempt, QueryEvidence evidence)
    {
        attempt.DatabaseEvidence.Add(PackageJson.Clone(evidence)); Recalculate(attempt);
        try { await store.SaveAsync(run); } catch { attempt.DatabaseEvidence.RemoveAt(attempt.DatabaseEvidence.Count - 1); Recalculate(attempt); throw; }
    }
}
