/*
 * Drives a package through an AgentWorkspace: it starts a run, then for each case it optionally
 * restores and prepares the database, resolves a fixture, prepares and starts an execution, polls
 * its state, refreshes the run and verifies database checks. Per-case errors are collected in
 * issues, keyed by case id, and recorded in the workspace instead of stopping the loop. The
 * finally block finishes the run and writes report.json, report.html, diagnostics.json and
 * junit.xml even when an exception escapes. FinishedAt is cleared whenever any issue or finish
 * error exists, so the run does not appear complete.
 */
using System.IO;
using System.Text.Json;
using System.Xml.Linq;
using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Infrastructure;

/// <summary>Runs and preserves a package through an agent workspace.</summary>
public static class HeadlessRunner
{
    /// <summary>Runs every case, verifies evidence, then serializes and retains captured data.</summary>
    public static async Task<TestRun> RunAsync(TestPackage package, AgentConfiguration config,
        string baseUrl, string output, CancellationToken token)
    {
        await using var workspace = new AgentWorkspace(config);
        var run = await workspace.StartAsync(PackageJson.Write(package), baseUrl);
        var issues = new Dictionary<string, string>();
        string? finishError = null;
        try
        {
            foreach (var test in package.Cases)
            {
                // Cancellation is checked only between cases; the current case gets an issue and
                // the loop stops, so later cases have no entry in issues.
                if (token.IsCancellationRequested) { issues[test.Id] = "Execution cancelled."; break; }
                try
                {
                    if (test.Preparation is not null && config.AllowPreparation)
                    {
                        // Restore runs before each preparation, and each preparation gets a new
                        // GUID in "N" format.
                        await workspace.RestoreEnvironmentAsync(run.Id, token);
                        await workspace.PrepareEnvironmentAsync(run.Id, test.Id, Guid.NewGuid().ToString("N"), token);
                    }
                    string? fixtureId = null;
                    if (test.FixtureRequired || ValueBindings.RequiresFixture(test.Request))
                    {
                        fixtureId = (await workspace.QueryAsync(run.Id, test.FixtureQueryId, token)).Id;
                    }
                    var plan = JsonSerializer.SerializeToElement(
                        await workspace.PrepareAsync(run.Id, test.Id, null, fixtureId), PackageJson.Options);
                    var executionId = plan.GetProperty("executionId").GetString()!;
                    await workspace.ExecuteAsync(executionId);
                    while (true)
                    {
                        // Cancellation only asks the workspace to stop; polling continues every 50
                        // ms until the state leaves "running", and then any state other than
                        // "finished" becomes an issue.
                        if (token.IsCancellationRequested) workspace.Cancel(executionId);
                        var operation = JsonSerializer.SerializeToElement(
                            await workspace.OperationAsync(executionId), PackageJson.Options).GetProperty("state").GetString();
                        if (operation == "running") { await Task.Delay(50); continue; }
                        if (operation != "finished") issues[test.Id] = $"Execution {operation}. Inspect captured evidence; no retry was attempted.";
                        break;
                    }
                    run = await workspace.GetRunAsync(run.Id);
                    // Only the latest attempt for the case is verified, and only when the case
                    // defines database checks.
                    var attempt = run.Attempts.LastOrDefault(a => a.CaseId == test.Id);
                    if (attempt is not null && test.DatabaseChecks.Count > 0)
                    {
                        await workspace.VerifyAsync(run.Id, attempt.Id, token);
                    }
                }
                catch (Exception error) { issues[test.Id] = error.Message; }
                // An issue from a non-finished state or from an exception is recorded here; an
                // exception message replaces any earlier state issue for the same case.
                if (issues.TryGetValue(test.Id, out var issue))
                {
                    await workspace.RecordExecutionIssueAsync(run.Id, test.Id, issue);
                }
            }
        }
        finally
        {
            // A finish error is captured instead of thrown, so the reports below are still
            // written.
            try { await workspace.FinishAsync(run.Id); }
            catch (Exception error) { finishError = error.Message; }
            run = await workspace.GetRunAsync(run.Id);
            if (issues.Count > 0 || finishError is not null) run.FinishedAt = null;
            Directory.CreateDirectory(output);
            await Reports.WriteAtomicAsync(Path.Combine(output, "report.json"), Reports.Json(run));
            await Reports.WriteAtomicAsync(Path.Combine(output, "report.html"), Reports.Html(run));
            await Reports.WriteAtomicAsync(Path.Combine(output, "diagnostics.json"),
                PackageJson.Write(new { issues, finishError }));
            await Reports.WriteAtomicAsync(Path.Combine(output, "junit.xml"), JUnit(run, issues, finishError));
        }
        if (issues.Count > 0 || finishError is not null) run.FinishedAt = null;
        return run;
    }

    /// <summary>Serializes outcomes so errors and failures are not both counted.</summary>
    public static string JUnit(TestRun run, IReadOnlyDictionary<string, string> issues, string? finishError)
    {
        var root = new XElement("testsuite", new XAttribute("name", run.Package.Title));
        var failures = 0; var errors = 0;
        foreach (var test in run.Package.Cases)
        {
            var attempt = run.Attempts.LastOrDefault(a => a.CaseId == test.Id);
            var element = new XElement("testcase",
                new XAttribute("name", test.Title), new XAttribute("classname", run.Package.Id),
                new XAttribute("time", ((attempt?.Response?.DurationMs ?? 0) / 1000.0).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // A recorded issue takes precedence, so a case is counted once, as an error, and never
            // also as a failure.
            if (issues.TryGetValue(test.Id, out var issue))
            {
                element.Add(new XElement("error", new XAttribute("message", issue)));
                errors++;
            }
            else if (Outcomes.ForAttempt(attempt) == Verdict.Fail)
            {
                element.Add(new XElement("failure", new XAttribute("message", "FAIL"),
                    string.Join("\n", attempt!.Checks.Where(c => c.Verdict == Verdict.Fail).Select(c => c.Message))));
                failures++;
            }
            else if (Outcomes.ForAttempt(attempt) != Verdict.Pass)
            {
                element.Add(new XElement("error", new XAttribute("message", "INCONCLUSIVE: missing or incomplete evidence")));
                errors++;
            }
            root.Add(element);
        }
        if (finishError is not null)
        {
            // A finish error is added as an extra testcase, so it is included in the tests count
            // set below.
            root.Add(new XElement("testcase", new XAttribute("name", "Restore and finish"), new XElement("error", finishError)));
            errors++;
        }
        // For example, three cases with one issue, one failure and one pass, plus a finish error,
        // give tests=4, failures=1 and errors=2.
        root.SetAttributeValue("tests", root.Elements("testcase").Count());
        root.SetAttributeValue("failures", failures);
        root.SetAttributeValue("errors", errors);
        return new XDocument(new XElement("testsuites", root)).ToString();
    }
}
