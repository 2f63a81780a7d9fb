/*
 * Holds the authoring, draft-saving, archiving and result-display state of the main desktop view
 * model, which is one part of a partial class. Case-editing commands change the ordered Cases list
 * while keeping the sign-in and remote-IP setup steps first and keeping response-source cases
 * ahead of the cases that bind to them. Drafts and exit prompts compare a SHA-256 signature of the
 * current package and database query with the last saved one. Selecting a case picks its identity
 * and loads its attempts; selecting an attempt raises change notices for every response, verdict
 * and evidence display and refreshes the commands that depend on it.
 */
using E2ETester.Application;
using E2ETester.Core;
using E2ETester.Infrastructure;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;

namespace E2ETester.Desktop;

public sealed partial class MainViewModel : Observable, IDisposable
{
    string? sourcePackageFileName;
    /// <summary>
    /// When true, SaveDraftAsync throws instead of overwriting the stored draft.
    /// </summary>
    bool draftRecoveryBlocked;
    readonly SqliteRunStore store;
    readonly RunCoordinator coordinator;
    CancellationTokenSource? cancellation;
    TestRun? run;
    CaseEditor? selectedCase;
    Attempt? selectedAttempt;
    IdentityEditor? selectedIdentity;
    bool busy;
    /// <summary>
    /// Backs RunAnyway; the SelectedCase setter resets it to false, so an override never carries
    /// over to another case.
    /// </summary>
    bool runAnyway;
    ConnectionDefaultsStore connectionDefaults = null!;
    SavedConnections savedConnections = null!;
    /// <summary>
    /// Root folder for the Packages and Reports folders used below.
    /// </summary>
    readonly string workspacePath;
    bool showAdvanced;
    ActionCommand toggleAdvanced = null!;
    ProtectedProfileStore preparationStore = null!;
    bool preparationRecoveryUnreadable;
    string readinessActionLabel = null!;
    string authActionLabel = null!;
    string? blockingCaseId;
    ICommand? readinessAction;
    ICommand? authAction;
    bool authActionIsPrimary;
    ActionCommand selectBlockingCase = null!;
    IdentityEditor? observedIdentity;
    readonly RememberedSessions rememberedSessions;
    readonly bool useLocalDefaultSuite;
    ProtectedProfileStore profiles = null!;

    /// <summary>
    /// Falls back to the package title's file stem plus ".jsee" until a package file has been
    /// remembered.
    /// </summary>
    string PackageFileName => sourcePackageFileName ?? (Reports.FileStem(package.Title) + ".jsee");

    /// <summary>
    /// Keeps only the file name for later reports, and copies the file into Packages under a
    /// millisecond timestamp. Because overwrite is false, File.Copy throws if that exact
    /// destination already exists.
    /// </summary>
    void RememberPackageFile(string path)
    {
        sourcePackageFileName = Path.GetFileName(path);
        var packages = Path.Combine(workspacePath, "Packages");
        Directory.CreateDirectory(packages);
        var destination = Path.Combine(
            packages,
            $"{Reports.FileStem(sourcePackageFileName)}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.jsee");
        File.Copy(path, destination, overwrite: false);
    }

    /// <summary>
    /// Does nothing without a run. source-name.txt is written only once per run id, so the first
    /// remembered name stays, while package.jsee is rewritten on each call with the run's current
    /// package.
    /// </summary>
    async Task ArchiveRunPackageAsync()
    {
        if (run is null) return;
        var directory = Path.Combine(workspacePath, "Packages", run.Id);
        Directory.CreateDirectory(directory);
        var sourceName = Path.Combine(directory, "source-name.txt");
        if (!File.Exists(sourceName))
            await Reports.WriteAtomicAsync(sourceName, PackageFileName);
        await Reports.WriteAtomicAsync(Path.Combine(directory, "package.jsee"), PackageJson.Write(run.Package));
    }

    internal async Task<(string Human, string Machine)> SaveLocalReportsAsync()
    {
        if (run is null) throw new InvalidOperationException("Start a run before generating reports.");
        // The archive must be written first, because it creates the source-name.txt read on the
        // next line.
        await ArchiveRunPackageAsync();
        var source = await File.ReadAllTextAsync(Path.Combine(
            workspacePath, "Packages", run.Id, "source-name.txt"));
        return await Reports.WritePairAsync(Path.Combine(workspacePath, "Reports"),
                                            source,
                                            run);
    }

    /// <summary>
    /// Hashes the JSON of the edited package together with the database query into an uppercase hex
    /// string. It is recomputed on each access of HasUnsavedWork, so any edit that changes the JSON
    /// counts as unsaved.
    /// </summary>
    string WorkSignature() => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            PackageJson.Write(new { Package = CurrentPackage(), Database = Database.CurrentQuery() }))));
    public bool HasUnsavedWork => WorkSignature() != savedWorkSignature;
    void MarkWorkSaved() => savedWorkSignature = WorkSignature();
    public async Task<bool> PrepareToExitAsync(ExitChoice choice)
    {
        // Refuses to exit while a request or database operation is running, and on Cancel.
        // Preparations are restored on every accepted exit, and the draft is saved only for Save.
        if (Busy || Database.Busy) return false;
        if (choice == ExitChoice.Cancel) return false;
        await RestorePreparationsAsync();
        if (choice == ExitChoice.Save) await SaveDraftExplicitlyAsync();
        return true;
    }

    async Task SaveDraftExplicitlyAsync()
    {
        // The signature is taken before the await, so edits made while the save runs still count
        // as unsaved afterwards.
        var signature = WorkSignature();
        await SaveDraftAsync();
        savedWorkSignature = signature;
    }

    public bool CanAuthor => !Busy && run is null;

    public string PackageDescription
    {
        get => package.Description;
        set { package.Description = value; Changed(); }
    }

    public AsyncCommand SaveDraft { get; private set; } = null!;
    public AsyncCommand RestoreDraft { get; private set; } = null!;
    public ActionCommand DuplicateCase { get; private set; } = null!;
    public ActionCommand DeleteCase { get; private set; } = null!;
    public ActionCommand MoveCaseUp { get; private set; } = null!;
    public ActionCommand MoveCaseDown { get; private set; } = null!;

    void InitializeAuthoring()
    {
        SaveDraft = Command(async () => { await SaveDraftExplicitlyAsync(); Message = "Draft saved locally with all entered values."; });
        RestoreDraft = Command(RestoreDraftAsync);
        // The copy gets a fresh 32-hex-digit id and no parent, so it stands alone rather than as a
        // variation. It is inserted right after the original and then selected.
        DuplicateCase = new(() =>
        {
            if (SelectedCase is null) return;
            var copy = new CaseEditor(SelectedCase.Definition() with
            {
                Id = Guid.NewGuid().ToString("N"), ParentId = null,
                Title = SelectedCase.Title + " · copy"
            });
            Cases.Insert(Cases.IndexOf(SelectedCase) + 1, copy);
            SelectedCase = copy;
            NotifyRun();
        }, () => CanAuthor && SelectedCase is not null);
        DeleteCase = new(() =>
        {
            if (SelectedCase is null) return;
            // Deletion is refused for setup steps, for parents that still have variations, and for
            // cases whose response another case binds to.
            if (IsSetupCase(SelectedCase)) { Message = "The sign-in and remote-IP steps stay at the start of a suite."; return; }
            if (Cases.Any(c => c.Baseline.ParentId == SelectedCase.Baseline.Id)) { Message = "Remove this case's variations first, so their parent reference stays valid."; return; }
            if (Cases.Any(c => ValueBindings.Dependencies(c.Definition().Request).Contains(SelectedCase.Baseline.Id))) { Message = "Another case captures this case's response. Remove that binding first."; return; }
            var index = Cases.IndexOf(SelectedCase);
            Cases.Remove(SelectedCase);
            // Keeps the same position, or the new last case when the last one was removed. For
            // example, deleting index 4 of 5 cases selects index min(4, 3) = 3. When the list
            // becomes empty, index -1 gives null.
            SelectedCase = Cases.ElementAtOrDefault(Math.Min(index, Cases.Count - 1));
            NotifyRun();
        }, () => CanAuthor && SelectedCase is not null);
        // These can-execute bounds keep old + direction inside the list, which MoveCase relies on
        // when it indexes Cases.
        MoveCaseUp = new(() => MoveCase(-1), () => CanAuthor && SelectedCase is not null && Cases.IndexOf(SelectedCase) > 0);
        MoveCaseDown = new(() => MoveCase(1), () => CanAuthor && SelectedCase is not null && Cases.IndexOf(SelectedCase) < Cases.Count - 1);
    }

    void MoveCase(int direction)
    {
        if (SelectedCase is null) return;
        var selected = SelectedCase;
        var old = Cases.IndexOf(selected);
        // Neither the moved case nor the case it would swap with may be a setup step.
        if (IsSetupCase(selected) || IsSetupCase(Cases[old + direction])) { Message = "Keep sign-in and remote-IP validation first."; return; }
        Cases.Move(old, old + direction);
        // After the move, every binding dependency of each case must name a case earlier in the
        // list. Example: with [sign-in, remote-IP, A, B] and B bound to A, moving B up gives
        // [sign-in, remote-IP, B, A]; A is not before B, so the move is undone.
        var invalid = Cases.Any(c => ValueBindings.Dependencies(c.Definition().Request)
            .Any(id => !Cases.TakeWhile(p => !ReferenceEquals(p, c)).Any(p => p.Baseline.Id == id)));
        if (invalid)
        {
            Cases.Move(old + direction, old);
            Message = "Keep response-source cases before the cases that use them.";
        }
        // Reassigns the selection to the moved case; if it is already selected, the setter's Set
        // call reports no change and returns early.
        SelectedCase = selected;
        NotifyRun();
    }

    WorkspaceDraft CaptureDraft() => new()
    {
        SourcePackageFileName = sourcePackageFileName,
        RunId = run?.Id,
        SelectedCaseId = SelectedCase?.Baseline.Id,
        Baseline = package with { Cases = [.. Cases.Select(c => PackageJson.Clone(c.Baseline))] },
        Edited = CurrentPackage(),
        QueryDraft = Database.CurrentQuery()
    };

    public async Task SaveDraftAsync()
    {
        // draftGate serializes saves, so concurrent calls cannot interleave the compare and store
        // steps.
        await draftGate.WaitAsync();
        try
        {
            if (draftRecoveryBlocked)
                throw new InvalidOperationException("The saved draft could not be restored. Open a package or start a new run before replacing it.");
            var draft = CaptureDraft().Snapshot();
            var json = PackageJson.Write(draft);
            // Skips storing when the JSON matches the last stored draft. lastDraft is updated only
            // after the store succeeds, so a failed save is tried again next time.
            if (json == lastDraft) return;
            await store.SaveDraftAsync(draft, []);
            lastDraft = json;
        }
        finally { draftGate.Release(); }
    }

    public bool RunAnyway
    {
        get => runAnyway;
        set { if (Set(ref runAnyway, value)) RefreshReadiness(); }
    }

    public string PackageTitle
    {
        get => package.Title;
        set { package.Title = value; Changed(); }
    }

    public string BaseUrl
    {
        get => baseUrl;
        // Only an actual change of URL restores remembered sessions and updates the Swagger URL.
        set { if (Set(ref baseUrl, value)) { RestoreRememberedSessions(); UpdateSwaggerUrlFromPackage(); } }
    }

    public string Message { get => message; set { message = value; Changed(); } }

    public bool Busy
    {
        get => busy;
        // CanEdit is notified and commands are refreshed even when Set reports no change.
        private set { Set(ref busy, value); Changed(nameof(CanEdit)); RefreshCommands(); }
    }
    public bool CanEdit => !Busy;
    /// <summary>
    /// False with no run or no cases; otherwise true once no case has the "NotRun" outcome.
    /// </summary>
    public bool AllCasesCompleted => run is not null
        && Cases.Count > 0
        && Cases.All(c => c.Outcome != "NotRun");

    /// <summary>
    /// A case counts as tested once it has any attempt. Example: 5 cases, 3 with attempts and 7
    /// attempts in all on an unfinished run gives "3/5 tested · 7 attempts · IN PROGRESS".
    /// </summary>
    public string Progress => run is null
        ? $"{Cases.Count} cases · ready to start"
        : $"{Cases.Count(c => run.Attempts.Any(a => a.CaseId == c.Baseline.Id))}/{Cases.Count} tested · {run.Attempts.Count} attempts · {(run.FinishedAt is null ? "IN PROGRESS" : Outcomes.ForRun(run).ToString().ToUpperInvariant())}";

    /// <summary>
    /// Uses the first 8 characters of the run id, which therefore must be at least 8 long.
    /// </summary>
    public string RunLabel => run is null
        ? "NEW SESSION"
        : "RUN " + run.Id[..8].ToUpperInvariant();

    public string VerdictText => SelectedAttempt is null
        ? "AWAITING REQUEST"
        : "RESULT: " + Outcomes.ForAttempt(SelectedAttempt).ToString().ToUpperInvariant()
          + "\nAUTOMATED: " + SelectedAttempt.Verdict.ToString().ToUpperInvariant()
          + (SelectedAttempt.ManualAssessments.LastOrDefault() is { } manual
              ? "\nMANUAL: " + manual.Verdict.ToString().ToUpperInvariant() + (ManualAssessments.IsCurrent(SelectedAttempt, manual) ? "" : " · REVIEW AGAIN")
              : "");

    public string ReportJson()
    {
        if (run is null) throw new InvalidOperationException("No run has started.");
        return Reports.Json(run);
    }

    /// <summary>
    /// A sign-in step sends no HTTP request, so a fixed note replaces the response. On error, the
    /// code and message come before the body.
    /// </summary>
    public string ResponseText => SelectedAttempt is not null && SelectedCase?.Baseline.Kind == TestStepKind.SwaggerAuthentication
        ? "Sign-in step recorded. No API request was sent. Continue to remote-IP validation to check server access."
        : SelectedAttempt?.Response is not { } response
            ? "Send a request to inspect its response here."
            : response.Error is not null
                ? $"{response.ErrorCode}\n{response.Error}\n\n{DisplayResponseBody(response)}"
                : DisplayResponseBody(response);

    public string ResponseMeta => SelectedAttempt is not null && SelectedCase?.Baseline.Kind == TestStepKind.SwaggerAuthentication
        ? "Authentication only · no HTTP request"
        : SelectedAttempt?.Response is not { } response
            ? "No response yet"
            : $"{response.StatusCode?.ToString() ?? "NO RESPONSE"}  ·  {response.DurationMs} ms  ·  {response.CapturedBytes:N0} bytes · {response.BodyEncoding}{(response.Truncated ? " · TRUNCATED" : "")}";

    public string ResponseHeaders => SelectedAttempt?.Response is not { } response
        ? ""
        : string.Join("\n", response.Headers
            .Select(p => $"{p.Key}: {string.Join(", ", p.Value)}"));

    public string ChangesText => SelectedAttempt is null
        ? "Every send records its changes from the original case."
        : string.Join("\n\n", SelectedAttempt.Changes.Select(c =>
            $"{c.Path}\nOriginal: {c.Original}\nSent: {c.Current}"));

    public CaseEditor? SelectedCase
    {
        get => selectedCase;
        set
        {
            // Nothing below runs when the same case is selected again.
            if (!Set(ref selectedCase, value)) return;
            RunAnyway = false;
            var alias = value?.IdentityRef ?? "none";
            // A case without an identity uses the alias "none". An editor is added when no
            // identity has the alias, so SelectedIdentity is always set for a selected case.
            SelectedIdentity = Identities.FirstOrDefault(i => i.Alias == alias)
                               ?? AddIdentity(alias);
            Changed(nameof(SendLabel));
            LoadAttempts();
            RefreshCommands();
        }
    }

    public Attempt? SelectedAttempt
    {
        get => selectedAttempt;
        set
        {
            // Notices and refreshes run even when the value is unchanged, and the ?. calls
            // tolerate commands that are still null.
            Set(ref selectedAttempt, value);
            Changed(nameof(VerdictText));
            Changed(nameof(VerdictSummary));
            Changed(nameof(HasFailureVerdict));
            Changed(nameof(ResponseText));
            Changed(nameof(RequestDetails));
            CopyCurl?.Refresh();
            Changed(nameof(ResponseMeta));
            Changed(nameof(ResponseHeaders));
            Changed(nameof(ChangesText));
            Changed(nameof(DatabaseEvidenceText));
            VerifyDatabase?.Refresh();
            ReviewAttempt?.Refresh();
            MarkAttemptFailed?.Refresh();
            SaveResponse?.Refresh();
            RefreshReadiness();
        }
    }

    public IdentityEditor? SelectedIdentity
    {
        get => selectedIdentity;
        set
        {
            if (SelectedCase is not null && value is not null)
            {
                var previous = SelectedCase.IdentityRef;
                // When the first case is the sign-in step, the second case (remote-IP validation)
                // follows the new identity if it used the same one, so both setup steps keep one
                // identity.
                if (SelectedCase.Baseline.Kind == TestStepKind.SwaggerAuthentication &&
                    Cases.FirstOrDefault() == SelectedCase)
                {
                    var validateRemote = Cases.Skip(1).FirstOrDefault();
                    if (validateRemote?.IdentityRef == previous)
                        validateRemote.IdentityRef = value.Alias;
                }
                // Set runs only after the case is updated, so the case's IdentityRef is rewritten
                // even when the same identity is chosen again.
                SelectedCase.IdentityRef = value.Alias;
            }
            Set(ref selectedIdentity, value);
            LoginBrowser?.Refresh();
            ForgetLogin?.Refresh();
            RefreshReadiness();
        }
    }

    /// <summary>
    /// Each of these get-only commands can only be assigned during construction.
    /// </summary>
    public AsyncCommand Import { get; }
    public AsyncCommand ExportPackage { get; }
    public AsyncCommand Send { get; }
    public AsyncCommand ExportReport { get; }
    public AsyncCommand SaveResponse { get; }
    public AsyncCommand Finish { get; }
    public AsyncCommand Resume { get; }
    public AsyncCommand BrowseRuns { get; }
    public AsyncCommand ReviewAttempt { get; }

    /// <summary>
    /// Compares the attempt's combined outcome with Fail, the same outcome VerdictText shows as
    /// RESULT.
    /// </summary>
    public bool HasFailureVerdict => Outcomes.ForAttempt(SelectedAttempt) == Verdict.Fail;

    /// <summary>
    /// Builds the status line for a case, for example "FAIL · MANUAL: FAIL · REVIEW AGAIN" when the
    /// latest manual assessment is out of date. A null attempt gives "NOT RUN".
    /// </summary>
    static string CaseStatus(Attempt? attempt)
    {
        if (attempt is null) return "NOT RUN";
        var status = Outcomes.ForAttempt(attempt).ToString().ToUpperInvariant();
        var manual = attempt.ManualAssessments.LastOrDefault();
        return status + (manual is not null
            ? " · MANUAL: " + manual.Verdict.ToString().ToUpperInvariant() + (ManualAssessments.IsCurrent(attempt, manual) ? "" : " · REVIEW AGAIN")
            : "");
    }

    public AsyncCommand AddVariation { get; }
    public ActionCommand MarkAttemptFailed { get; }
    public ActionCommand Cancel { get; }
    public ActionCommand Next { get; }
    public ActionCommand Previous { get; }
    public ActionCommand NewCase { get; }
    public ActionCommand NewRun { get; }
    public ActionCommand AddQuery { get; }
    public ActionCommand AddHeader { get; }
    public ActionCommand AddCheck { get; }
    public ActionCommand NewIdentity { get; }
    /// <summary>
    /// LoginBrowser and ForgetLogin are refreshed by the SelectedIdentity setter through ?. calls.
    /// </summary>
    public AsyncCommand LoginBrowser { get; }
    public ActionCommand ForgetLogin { get; }
}
