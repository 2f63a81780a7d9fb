/*
 * Runs restored from history, manual reviews, report export, finishing or restarting a run, and
 * the database side of testing (seeded connections, fixture loading, attached evidence, database
 * verification and a SQLite demo) are driven here. The open run lives in the run field, and every
 * change to it goes through the coordinator, which persists it. Each change is followed by
 * LoadAttempts and NotifyRun so the attempt list and run state shown on screen match the saved
 * run. Long operations set Busy for their duration, and several command guards and the
 * connection-change restriction check Busy.
 */
namespace E2ETester.Desktop;

using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using Application;
using Core;
using Infrastructure;
using Microsoft.Win32;

public sealed partial class MainViewModel : Observable, IDisposable
{
    /// <summary>
    /// The coordinator resolves the id, which may be null. A null result means there was nothing to
    /// restore and leaves the current state untouched.
    /// </summary>
    public async Task RestoreRunAsync(string? id = null)
    {
        this.Busy = true;
        try
        {
            var restored = await this.coordinator.ResumeAsync(id);
            if (restored is null)
            {
                this.Message = "No saved run is available yet.";
                return;
            }

            // The package is loaded before run is assigned, so the restored run replaces whatever
            // run state LoadPackage leaves behind.
            this.LoadPackage(restored.Package, true);
            this.run = restored;
            this.BaseUrl = restored.BaseUrl;
            // Each case takes its status from its most recent attempt, matched on the baseline id.
            // A case with no attempts gets CaseStatus(null).
            foreach (var testCase in this.Cases)
                testCase.Status = CaseStatus(restored.Attempts.LastOrDefault(a => a.CaseId == testCase.Baseline.Id));
            this.LoadAttempts();
            this.NotifyRun();
            this.Message = restored.FinishedAt is null ? "Run restored with saved values. Requests were not replayed." :
                "Finished run opened for review and report export. Start a new run to send more requests.";
        }
        finally { this.Busy = false; }
    }

    /// <summary>
    /// The callback stores the chosen id and closes the window. It can use window! because it only
    /// runs from inside the dialog, after window has been assigned below.
    /// </summary>
    private async Task BrowseRunsAsync()
    {
        string? selected = null;
        RunHistoryWindow? window = null;
        var history = this.CreateRunHistory(id =>
        {
            selected = id;
            window!.Close();
        });
        this.Busy = true;
        // History is loaded starting at 0 before the window exists, so the dialog opens already
        // filled. Busy covers only this load, not the time the dialog stays open.
        try { await history.LoadAsync(0); }
        finally { this.Busy = false; }
        window = new(history) { Owner = System.Windows.Application.Current.MainWindow };
        window.ShowDialog();
        // A run is restored only if the callback fired; closing the dialog any other way does
        // nothing.
        if (selected is not null) await this.RestoreRunAsync(selected);
    }

    internal RunHistoryViewModel CreateRunHistory(Action<string> open) => new(this.store, open);

    public string LastReviewer
    {
        get => this.lastReviewer;
        set
        {
            // Changed is raised only when the value actually differs.
            if (this.lastReviewer != value) { this.lastReviewer = value; this.Changed(); }
        }
    }

    /// <summary>
    /// Needs both a selected attempt and an open run, and throws with a user-facing message
    /// otherwise. The second constructor argument is true only while the run is unfinished.
    /// </summary>
    internal AssessmentEditor CreateAssessmentEditor()
    {
        var attempt = this.SelectedAttempt ?? throw new InvalidOperationException("Select an attempt first.");
        var currentRun = this.run ?? throw new InvalidOperationException("No run is open.");
        return new(attempt, this.run.FinishedAt is null, async (reviewer, verdict, reason) =>
        {
            this.Busy = true;
            try
            {
                // Every identity secret and every database connection string are handed to the
                // coordinator along with the verdict.
                await this.coordinator.AssessAsync(currentRun, attempt, reviewer, verdict, reason,
                    this.Identities.Select(i => i.Secret)
                        .Concat(this.Database.Connections.Select(c => c.Profile.ConnectionString)));
            }
            finally { this.Busy = false; }
            // These steps run only if AssessAsync returned, so a failed assessment keeps the
            // previous reviewer name and evidence view.
            this.LastReviewer = reviewer;
            this.RefreshDatabaseEvidence();
            this.Message = $"Manual {verdict.ToString().ToUpperInvariant()} recorded. The automated result and review reason are retained in the report.";
        }) { Reviewer = this.LastReviewer };
    }

    private Task ReviewAttemptAsync()
    {
        // The dialog is modal, so the method returns only after it closes and always returns an
        // already completed task.
        new ManualAssessmentWindow(this.CreateAssessmentEditor()) { Owner = System.Windows.Application.Current.MainWindow }
            .ShowDialog();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing without an open run. Both reports are always saved locally first; copying them
    /// elsewhere is optional.
    /// </summary>
    private async Task ExportReportAsync()
    {
        if (this.run is null) return;
        var (simple, full) = await this.SaveLocalReportsAsync();
        this.Message = $"Reports saved locally: {simple} and {Path.GetFileName(full)}";
        var dialog = new OpenFolderDialog { Title = "Optional: copy both reports to another folder" };
        if (dialog.ShowDialog() == true)
        {
            foreach (var source in new[] { simple, full })
            {
                var destination = Path.Combine(dialog.FolderName, Path.GetFileName(source));
                // A copy is skipped when the destination resolves to the source file itself. Paths
                // are compared case-insensitively, so choosing the reports' own folder copies
                // nothing.
                if (!Path.GetFullPath(destination).Equals(Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase))
                    File.Copy(source, destination, overwrite: false);
            }
            this.Message = $"Simple report and full evidence ZIP copied to {dialog.FolderName}";
        }
        this.ShowReport();
    }

    /// <summary>
    /// Returns silently when there is no response, when the body was truncated, or when an error
    /// code was captured.
    /// </summary>
    private async Task SaveResponseAsync()
    {
        var response = this.SelectedAttempt?.Response;
        if (response is null || response.Truncated || response.ErrorCode is not null) return;
        var dialog = new SaveFileDialog
        {
            Filter = "Response content|*.*",
            FileName = response.BodyEncoding == "base64" ? "response.bin" : "response.txt"
        };
        if (dialog.ShowDialog() != true) return;
        // A body marked "base64" is decoded back to its raw bytes; any other body is written as
        // UTF-8 text.
        var bytes = response.BodyEncoding == "base64" ? Convert.FromBase64String(response.Body) :
            System.Text.Encoding.UTF8.GetBytes(response.Body);
        // The data is written to a uniquely named sibling file, for example "out.txt.<32 hex
        // digits>.tmp", and then moved over the target. An existing file is therefore replaced
        // only after the write has completed.
        var temporary = dialog.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes);
            File.Move(temporary, dialog.FileName, overwrite: true);
            this.Message = "Captured response saved. Text is exported as UTF-8; binary bytes retain their original encoding.";
        }
        finally
        {
            // After a successful move the temporary file no longer exists; it is deleted only when
            // writing or moving failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private async Task FinishAsync()
    {
        if (this.run is null) return;
        if (MessageBox.Show("Finish this run and export its report?" +
                "\n\nAny untested cases remain explicitly incomplete. Choose No to add another test or continue testing.",
                "Finish test run", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Prepared changes are restored before the run is marked finished.
        await this.RestorePreparationsAsync();
        this.run.FinishedAt = DateTimeOffset.UtcNow;
        // FinishedAt is set before saving so that it is persisted. If saving fails it is cleared
        // again, keeping the in-memory run open and matching what was stored.
        try { await this.coordinator.SaveAsync(this.run); }
        catch { this.run.FinishedAt = null; throw; }
        this.NotifyRun();
        await this.ExportReportAsync();
    }

    private void ResetRun()
    {
        // Confirmation is asked only when a run exists; otherwise the new run starts at once.
        if (this.run is not null && MessageBox.Show("Start a new run with the current drafts? The previous run remains saved.",
            "New run", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // The current draft package becomes the baseline of the fresh run.
        this.LoadPackage(this.CurrentPackage(), true);
        this.Message = "New run ready. Current draft values become its baseline.";
    }
    /// <summary>
    /// direction is an offset from the selected case's position in Cases, such as -1 or +1.
    /// </summary>
    private void Navigate(int direction) { if (this.SelectedCase is not null) this.SelectedCase = this.Cases[this.Cases.IndexOf(this.SelectedCase) + direction]; }
    /// <summary>
    /// Cancels a database verification in progress, if any, through the shared cancellation source.
    /// </summary>
    public void Dispose() { this.cancellation?.Cancel(); this.store.Dispose(); }
    public static TestPackage Demo() => new()
    {
        Id = "local-demo", Title = "API essentials",
        Description = "Run the bundled local demo server first. No external service is contacted.",
        Cases =
        [
            new()
            {
                // The JsonEquals checks use path selectors such as "/status", and their expected
                // values are JSON text, so a string is written with its quotes, for example
                // "\"ok\"".
                Id = "health", Title = "01 · Check service health",
                Instructions = "Confirm the service is healthy. Try changing the query parameter, then add a variation.",
                Request = new()
                {
                    Url = "/health",
                    Query = [new() { Name = "source", Value = "e2e-tester", Required = true }],
                    Headers = [new() { Name = "Accept", Value = "application/json", Required = true }]
                },
                Assertions = [new(), new() { Kind = CheckKind.JsonEquals, Selector = "/status", Expected = "\"ok\"" }]
            },
            new()
            {
                Id = "echo", Title = "02 · Submit a payload",
                Instructions = "Send the fixture payload and verify the echoed name. Changes remain visible in attempt history.",
                Request = new()
                {
                    Method = "POST", Url = "/echo", SendBody = true,
                    Body = "{\n  \"name\": \"Example test\",\n  \"enabled\": true\n}"
                },
                Assertions = [new(), new() { Kind = CheckKind.JsonEquals, Selector = "/name", Expected = "\"Example test\"" }]
            },
            new()
            {
                Id = "denied", Title = "03 · Verify access rejection",
                Instructions = "This endpoint intentionally rejects the request. The expected 403 is a passing test.",
                Request = new() { Url = "/denied" },
                Assertions = [new() { Expected = "403" }]
            }
        ]
    };
    /// <summary>
    /// These stay null until InitializeDatabase assigns them, so it has to run before anything
    /// binds to them.
    /// </summary>
    public ActionCommand OpenDatabase { get; private set; } = null!;
    public ActionCommand AddDatabaseCheck { get; private set; } = null!;
    public AsyncCommand VerifyDatabase { get; private set; } = null!;
    /// <summary>
    /// Raised by the OpenDatabase command after it has configured Database for the current
    /// selection.
    /// </summary>
    public event Action? OpenDatabaseRequested;
    /// <summary>
    /// One paragraph per evidence entry: an incomplete result first shows its error, then the
    /// check verdict (or the purpose when no check was assessed), the query and its row count.
    /// </summary>
    public string DatabaseEvidenceText => this.SelectedAttempt is null ? "Select an API attempt to inspect database evidence." :
        this.SelectedAttempt.DatabaseEvidence.Count == 0 ? "No database evidence attached yet. Required checks remain INCONCLUSIVE until verified." :
        string.Join("\n\n", this.SelectedAttempt.DatabaseEvidence.Select(e => (e.Result.ErrorCode is null ? "" : $"BLOCKED: {e.Result.Error}\n") +
            $"{e.Assessment?.Verdict.ToString().ToUpperInvariant() ?? e.Purpose} · {e.Query.Title} ({e.Query.Id}) · {e.Result.Rows.Count} rows"));

    /// <summary>
    /// Returns at once when no connection defaults are available. Entries whose alias already
    /// exists are never replaced, so the first source to supply an alias wins.
    /// </summary>
    private void SeedDatabaseConnections()
    {
        if (this.connectionDefaults is null) return;
        try
        {
            // Connections remembered for this package's base URL are added first and stay marked
            // RememberLocally.
            foreach (var saved in this.savedConnections?.Read(this.package.BaseUrl) ?? [])
                if (!this.Database.Connections.Any(c => c.Alias == saved.Alias))
                    this.Database.Connections.Add(new()
                    {
                        Alias = saved.Alias, Provider = saved.Provider,
                        ConnectionString = saved.ConnectionString,
                        ReadOnlyCredentialsConfirmed = saved.ReadOnlyCredentialsConfirmed,
                        RememberLocally = true
                    });
            // Collects every (connection, provider) pair the package needs, from its queries and
            // from each case or guided action that names a fixture query. First throws if a
            // fixture id matches no query, and the catch below handles that.
            var needed = this.package.Queries.Select(q => (q.ConnectionRef, q.Provider))
                .Concat(this.package.Cases.Concat(this.package.GuidedActions ?? []).Where(c => c.FixtureQueryId.Length > 0)
                    .Select(c => (ConnectionRef: this.package.Queries.First(q => q.Id == c.FixtureQueryId).ConnectionRef,
                        Provider: this.package.Queries.First(q => q.Id == c.FixtureQueryId).Provider)))
                .ToHashSet();
            // A default is added only if both its alias and provider match a needed pair. For
            // example, alias "main" with a different provider than the query expects is skipped.
            foreach (var details in this.connectionDefaults.Read(this.package.BaseUrl).Where(d => needed.Contains((d.Alias, d.Provider))))
                if (!this.Database.Connections.Any(c => c.Alias == details.Alias))
                    this.Database.Connections.Add(new()
                    {
                        Alias = details.Alias, Provider = details.Provider,
                        ConnectionString = (details with { Username = "" }).Build("", null),
                        ReadOnlyCredentialsConfirmed = details.ReadOnlyAccount
                    });
            // Selects the first connection a query actually needs, otherwise the first connection
            // of any kind, or null if the list is empty.
            this.Database.SelectedConnection = this.Database.Connections.FirstOrDefault(c => needed.Contains((c.Alias, c.Provider))) ??
                this.Database.Connections.FirstOrDefault();
        }
        catch { this.Database.Message = "Remembered connection defaults could not be loaded. Edit or import a connection in Query Studio."; }
    }
    private void InitializeDatabase()
    {
        // A non-null result is the reason the given connection may not be edited or deleted.
        // Changes are blocked while busy, while preparation recovery is unreadable, and while any
        // unrestored DatabaseValue preparation targets this alias.
        this.Database.ConnectionChangeRestriction = connection => this.Busy
            ? "Finish the current operation before changing connections."
            : (this.preparationRecoveryUnreadable || this.preparations.Any(p => p.Status != "restored" && p.Plan.Kind == PreparationKind.DatabaseValue &&
                p.Plan.ConnectionRef == connection.Alias))
                ? "Restore prepared changes before editing or deleting this connection."
                : null;
        this.OpenDatabase = new(() =>
        {
            // The callbacks are set again on every open, so evidence can be attached only if an
            // attempt was selected and the run was unfinished at that moment.
            this.Database.UseFixture = this.ApplyFixture;
            this.Database.AttachEvidence = this.SelectedAttempt is not null &&
                this.run?.FinishedAt is null ? this.AttachExplorationAsync : null;
            // When the selected case has a fixture query, Query Studio opens with that query
            // selected.
            if (this.SelectedCase?.FixtureQueryId is { Length: > 0 } queryId)
                this.Database.SelectQuery(queryId);
            this.OpenDatabaseRequested?.Invoke();
        }, () => !this.Busy);
        // A new check points at the first query; the guard ensures at least one query exists.
        this.AddDatabaseCheck = new(() => this.SelectedCase?.DatabaseChecks.Add(new() { QueryId = this.Database.Queries.FirstOrDefault()?.Id ?? "" }),
            () => !this.Busy && this.SelectedCase is not null && this.Database.Queries.Count > 0);
        // Enabled only when the selected attempt has database plans and the run is unfinished. A
        // missing attempt makes the comparison false.
        this.VerifyDatabase = this.Command(this.VerifyDatabaseAsync,
            () => this.SelectedAttempt?.DatabasePlans.Count > 0 && this.run?.FinishedAt is null);
    }

    public void ApplyFixture(FixtureSelection fixture)
    {
        if (this.SelectedCase is null) throw new InvalidOperationException("Select a test case first.");
        var query = this.Database.Queries.FirstOrDefault(q => q.Id == this.SelectedCase.FixtureQueryId);
        // Query fingerprints are compared, so a result from a different or edited query is
        // rejected even if its id matches.
        if (query is null || DatabaseQueries.Fingerprint(query) != DatabaseQueries.Fingerprint(fixture.Evidence.Query))
            throw new InvalidOperationException("The selected result must come from the saved fixture query assigned to this case.");
        this.SelectedCase.ApplyFixture(fixture);
        this.Message = "Fixture loaded as the original request values. You can now edit them or create a variation.";
    }

    private async Task AttachExplorationAsync(QueryEvidence evidence)
    {
        // Unlike VerifyDatabaseAsync, this throws rather than returning, so the Query Studio
        // caller sees the reason.
        if (this.run is null || this.SelectedAttempt is null) throw new InvalidOperationException("Select an API attempt first.");
        await this.coordinator.AttachDatabaseEvidenceAsync(this.run, this.SelectedAttempt, evidence);
        this.RefreshDatabaseEvidence();
    }
    private async Task VerifyDatabaseAsync()
    {
        if (this.run is null || this.SelectedAttempt is null) return;
        // The cancellation source is kept in a field so that Dispose can cancel this verification.
        this.Busy = true; this.cancellation = new();
        try
        {
            // The connection profiles are copied into a list when verification starts.
            await this.coordinator.VerifyDatabaseAsync(this.run, this.SelectedAttempt, new(new DatabaseExecutor()),
                this.Database.Connections.Select(c => c.Profile).ToList(), this.cancellation.Token);
            this.RefreshDatabaseEvidence(); this.Message = "Database checks recorded. Earlier verification results remain in the report.";
        }
        finally { this.cancellation.Dispose(); this.cancellation = null; this.Busy = false; }
    }
    private void RefreshDatabaseEvidence()
    {
        // The id is captured before LoadAttempts rebuilds Attempts, and the same attempt is
        // selected again by id. If it has gone, the selection becomes null.
        var selectedId = this.SelectedAttempt?.Id;
        this.LoadAttempts();
        this.SelectedAttempt = this.Attempts.FirstOrDefault(a => a.Id == selectedId);
        // Only the selected case's status is recomputed, again from its latest attempt.
        if (this.SelectedCase is not null && this.run is not null)
            this.SelectedCase.Status = CaseStatus(this.run.Attempts.LastOrDefault(a => a.CaseId == this.SelectedCase.Baseline.Id));
        this.NotifyRun();
    }

    public AsyncCommand LoadDatabaseDemo { get; private set; } = null!;
    /// <summary>
    /// Creates the demo SQLite file in the workspace if needed. CREATE TABLE IF NOT EXISTS and
    /// INSERT OR IGNORE make repeated runs leave the same two rows, ids 1 and 2.
    /// </summary>
    private async Task LoadDatabaseDemoAsync(string workspace)
    {
        var path = Path.Combine(workspace, "demo-fixtures.db");
        var connectionString = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = path }.ToString();
        using (var connection = new Microsoft.Data.Sqlite.SqliteConnection(connectionString))
        {
            await connection.OpenAsync();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE IF NOT EXISTS demo_fixture (id INTEGER PRIMARY KEY, name TEXT NOT NULL, enabled INTEGER NOT NULL); INSERT OR IGNORE INTO demo_fixture VALUES (1, 'Example fixture', 1), (2, 'Read-only fixture', 0);";
            await command.ExecuteNonQueryAsync();
        }
        // The database connection is closed before the demo package is loaded.
        this.LoadPackage(DatabaseDemoPackage(), true);
        var demoConnection = this.Database.Connections.FirstOrDefault(c => c.Alias == "demo-sqlite") ;
        // An existing "demo-sqlite" connection, for example one seeded from remembered settings,
        // is reused, but its provider and connection string are overwritten to point at this file.
        if (demoConnection is null) { demoConnection = new() { Alias = "demo-sqlite" }; this.Database.Connections.Add(demoConnection); }
        demoConnection.Provider = DatabaseProvider.Sqlite;
        demoConnection.ConnectionString = connectionString;
        // The first query of the demo package is preselected together with the demo connection.
        this.Database.SelectedQuery = this.Database.Queries[0];
        this.Database.SelectedConnection = demoConnection;
        this.Message = "Database demo ready. Open Query Studio, run the fixture query, select the first row, and use it. Then send the API call and verify the database.";
    }
}
