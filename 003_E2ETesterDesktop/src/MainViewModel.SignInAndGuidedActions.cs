/*
 * Holds the main view model's sign-in, update, diagnostics, guided-action and identity-maintenance
 * logic, most of it exposed to the window as commands built in InitializeDiagnostics and
 * InitializeGuidedActions. Swagger sign-in validates SwaggerUrl, makes sure a configurable
 * identity is selected, captures a bearer token through a modal login window and saves the draft
 * around the import. Guided actions pick a saved run of the same package and base URL as a value
 * source, then run one cloned case as its own saved run, or apply a preparation plan after
 * confirmation. Most long-running operations refuse to start while Busy or Database.Busy is set,
 * and several set Busy themselves and clear it in finally blocks. Identity renames, token clears
 * and deletions are carried through saved environments, remembered sessions, draft cases and
 * bindings before the draft is saved.
 */
using E2ETester.Application;
using E2ETester.Core;
using E2ETester.Infrastructure;
using System.IO;
using System.Windows;

namespace E2ETester.Desktop;

public sealed partial class MainViewModel : Observable, IDisposable
{
    /// <summary>
    /// Dependent properties are raised only when Set reports a change, so bindings on the menu
    /// label and HasDatabaseWork refresh together with the flag.
    /// </summary>
    public bool ShowAdvanced
    {
        get => showAdvanced;
        set
        {
            if (Set(ref showAdvanced, value))
            {
                Changed(nameof(AdvancedMenuLabel));
                Changed(nameof(HasDatabaseWork));
            }
        }
    }
    public string AdvancedMenuLabel => ShowAdvanced ? "Hide advanced tabs" : "Show advanced tabs";
    /// <summary>
    /// Created on first access and cached in toggleAdvanced, so every binding gets the same command
    /// instance.
    /// </summary>
    public ActionCommand ToggleAdvanced =>
        toggleAdvanced ??= new(() => ShowAdvanced = !ShowAdvanced);
    public ParameterCommand<FieldEditor> RemoveField { get; private set; }
    public AsyncCommand LoadCloudSample { get; private set; }
    public ActionCommand OpenUpdates { get; private set; }
    /// <summary>
    /// HasUpdateAvailable is derived from this label, so it is raised whenever the label actually
    /// changes.
    /// </summary>
    public string? UpdateLabel
    {
        get => updateLabel;
        private set
        {
            if (Set(ref updateLabel, value)) Changed(nameof(HasUpdateAvailable));
        }
    }
    /// <summary>
    /// Any label other than the exact text "Updates…", including null, counts as an available
    /// update.
    /// </summary>
    public bool HasUpdateAvailable => UpdateLabel != "Updates…";

    /// <summary>
    /// Uses a throwaway UpdatesViewModel with a no-op preparation callback and no workspace,
    /// because it only checks versions. The label is set whenever a newer version is found. The
    /// prompt appears only when the owner is visible, no operation or database work is running and
    /// no owned dialog is open, so it never interrupts other work.
    /// </summary>
    internal async Task CheckForUpdatesOnStartupAsync(Window owner)
    {
        UpdatesViewModel check = new(() => Task.CompletedTask, workspace: null);
        if (await check.CheckAtStartupAsync())
        {
            UpdateLabel = "Update " + check.NewestVersion + " available";
            if (owner.IsVisible && !Busy && !Database.Busy && owner.OwnedWindows.Count == 0 &&
                MessageBox.Show(owner, "E2E Tester " + check.NewestVersion + " is available. Open Updates to download and install it?", "Update available", MessageBoxButton.YesNo,
                    MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                OpenUpdates.Execute(null);
            }
        }
    }

    public string ThemeLabel => ThemeManager.IsDark ? "☀ Light" : "☾ Dark";

    /// <summary>
    /// Has three cases: a selected attempt of a normal step shows the full request description, a
    /// selected sign-in step shows the authentication notice, and no attempt shows the hint.
    /// </summary>
    public string RequestDetails =>
        SelectedAttempt is not null && SelectedCase?.Baseline.Kind != TestStepKind.SwaggerAuthentication
            ? RequestDiagnostics.Describe(SelectedAttempt)
            : SelectedAttempt is not null
                ? "Authentication-only step: no HTTP request or cURL was generated."
                : "Send a request to inspect its resolved URL, headers, body and cURL here.";

    public string SwaggerUrl
    {
        get => swaggerUrl!;
        set => Set(ref swaggerUrl, value);
    }

    /// <summary>
    /// The base URL always gets one trailing slash so a relative path resolves below its last
    /// segment. For a base URL ending in /v1, "swagger/" resolves under /v1/, while "/swagger/"
    /// replaces the base path and resolves at the host root. An unparsable result or a scheme other
    /// than http or https leaves SwaggerUrl empty.
    /// </summary>
    private void UpdateSwaggerUrlFromPackage()
    {
        // Use the first native authentication step URL as the hint for where
        // to open Swagger. Falls back to /swagger/.
        string path = Cases.FirstOrDefault(c => c.Baseline.Kind == TestStepKind.SwaggerAuthentication)?.Url ?? "/swagger/";
        Uri? candidate = null;
        bool valid = Uri.TryCreate(BaseUrl.TrimEnd('/') + "/", UriKind.Absolute, out var baseUri)
            && Uri.TryCreate(baseUri, path, out candidate)
            && candidate.Scheme is "https" or "http";
        SwaggerUrl = valid ? candidate!.AbsoluteUri : "";
    }

    public ActionCommand ToggleTheme { get; private set; }
    public ActionCommand CopyCurl { get; private set; }
    public AsyncCommand OpenSwagger { get; private set; }

    private void InitializeDiagnostics()
    {
        // Opens a modal Updates window owned by the main window and passes PrepareForUpdateAsync
        // as its preparation step; the command is disabled while Busy.
        OpenUpdates = new(() => new UpdatesWindow(new UpdatesViewModel(PrepareForUpdateAsync, null, workspacePath)) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog(), () => !Busy);
        // A field may sit in either the query or the header list, so it is removed from both. Only
        // the draft changes; recorded attempts keep their values.
        RemoveField = new(field => { SelectedCase?.Query.Remove(field!); SelectedCase?.Headers.Remove(field!); Message = "Field removed from the draft. Previous attempts are unchanged."; }, field => !Busy && SelectedCase is not null);
        // Saves the current draft before the sample replaces it, then saves again so the loaded
        // sample is persisted.
        LoadCloudSample = Command(async () => { await SaveDraftAsync(); LoadGatewayAuthCheck(); await SaveDraftAsync(); });
        // Persists the theme choice and raises ThemeLabel so the button text flips.
        ToggleTheme = new(() => { ThemeManager.Apply(!ThemeManager.IsDark, persist: true); Changed(nameof(ThemeLabel)); });
        // Checks for request data both in the can-execute guard and inside the action, because the
        // selection may change between the two.
        CopyCurl = new(() =>
        {
            if (SelectedAttempt?.Response?.Requests.Count > 0)
            {
                Clipboard.SetText(RequestDiagnostics.Describe(SelectedAttempt));
                Message = "Diagnostic request (including any protected token) copied to clipboard.";
            }
            else Message = "No request data is available for the selected step.";
        }, () => SelectedAttempt?.Response?.Requests.Count > 0);
        // Returns at once when Busy. The address is validated before any identity is created. A
        // missing or built-in identity is replaced through NewIdentity, and the command stops if
        // no identity is selected afterwards. The draft is saved before and after the token
        // import. The browser profile is remembered for the Swagger origin only when both the
        // alias and the profile key are set. Cancellation gets its own message; other errors go
        // through SafeError.
        OpenSwagger = Command(async () =>
        {
            if (Busy) return;
            try
            {
                SwaggerTokenCapture.ValidateAddress(SwaggerUrl);
                IdentityEditor? ready = SelectedIdentity;
                if (ready is null || !ready.IsConfigurable) NewIdentity.Execute(null);
                if (SelectedIdentity is null) return;
                await SaveDraftAsync();
                await ImportSwaggerTokenAndContinueAsync();
                await SaveDraftAsync();
                if (!string.IsNullOrWhiteSpace(SelectedIdentity.Alias) && !string.IsNullOrWhiteSpace(SelectedIdentity.BrowserProfileKey))
                    rememberedSessions?.RememberSharedBrowser(RememberedSessions.Origin(SwaggerUrl), SelectedIdentity.Alias, SelectedIdentity.BrowserProfileKey);
            }
            catch (Exception ex) { Message = ex is OperationCanceledException ? "Swagger login was cancelled." : SwaggerTokenCapture.SafeError(ex); }
        });
    }

    /// <summary>
    /// Throws rather than waits if any operation is running, then holds Busy for its whole run.
    /// Prepared changes are restored first and any still pending abort the update. The draft is
    /// then saved explicitly and the store is backed up to a uniquely named file in the workspace
    /// Backups folder. The finally block clears Busy even when a step throws.
    /// </summary>
    internal async Task PrepareForUpdateAsync()
    {
        if (Busy || Database.Busy) throw new InvalidOperationException("Finish or cancel the current operation before changing version.");
        Busy = true;
        try
        {
            await RestorePreparationsAsync();
            if (HasPendingPreparation) throw new InvalidOperationException("Restore all prepared changes before changing version.");
            await SaveDraftExplicitlyAsync();
            string folder = Path.Combine(workspacePath, "Backups");
            Directory.CreateDirectory(folder);
            await store.BackupAsync(Path.Combine(folder, "before-update-" + Guid.NewGuid().ToString("N") + ".db"));
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// The work is synchronous: the login window is shown modally and the result is wrapped in a
    /// completed task once it closes.
    /// </summary>
    private Task<bool> ImportSwaggerTokenAsync()
    {
        SwaggerTokenCapture.ValidateAddress(SwaggerUrl);
        IdentityEditor? identity = SelectedIdentity;
        if (identity is null || !identity.IsConfigurable)
            NewIdentity.Execute(null);
        identity = SelectedIdentity;
        // Uses the shared profile remembered for this Swagger URL when there is one, and falls
        // back to "shared-swagger".
        identity.BrowserProfileKey = rememberedSessions?.SharedBrowserProfile(SwaggerUrl, identity.BrowserProfileKey) ?? "shared-swagger";
        bool imported = false;
        // The callback runs when the window supplies a token. It switches the identity to bearer
        // authentication, stores the token and sets imported. If saving to AppData fails, the
        // token is kept in memory for the session only.
        new SwaggerLoginWindow(SwaggerUrl, token =>
        {
            identity.Kind = AuthKind.Bearer;
            identity.Secret = token;
            Changed(nameof(SelectedIdentity));
            imported = true;
            Message = "Swagger token ready for '" + identity.Alias + "'. This supplied token does not refresh automatically.";
            try { RememberIdentity(identity); }
            catch { Message = "Token imported for this session, but could not be saved in AppData. Check disk space and access permissions."; }
        }, identity.BrowserProfileKey)
        { Owner = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(w => w.DataContext == this) }.ShowDialog();
        return Task.FromResult(imported);
    }

    /// <summary>
    /// A default suite under RememberedSessions.Root/Packages takes priority when
    /// useLocalDefaultSuite is set and the file exists. Otherwise the embedded cloud sample is
    /// loaded with its first case selected. Both paths hide the advanced tabs, and only the
    /// embedded path sets the guidance message.
    /// </summary>
    public void LoadGatewayAuthCheck()
    {
        string localSuite = Path.Combine(RememberedSessions.Root, "Packages", "default-suite.jsee");
        if (useLocalDefaultSuite && File.Exists(localSuite))
        {
            OpenPackageFile(localSuite);
            ShowAdvanced = false;
            return;
        }
        using var stream = new StreamReader(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Samples/cloud-checkremoteip.json"))!.Stream);
        LoadPackage(PackageJson.Import(stream.ReadToEnd()), selectFirst: true);
        ShowAdvanced = false;
        Message = "Start with Swagger sign-in, then validate the remote IP. Nothing has been sent.";
    }

    public ActionCommand OpenGuidedActions { get; private set; }
    /// <summary>
    /// Builds the permission actions from the current package each time the window opens. The
    /// command is disabled during any operation or database work.
    /// </summary>
    private void InitializeGuidedActions() =>
        OpenGuidedActions = new(() => new GuidedActionsWindow(this,
                PermissionActions.ForPackage(CurrentPackage())) { Owner = PreparationOwner() }.ShowDialog(),
            () => !Busy && !Database.Busy);
    internal TestRun? GuidedActionSource => run;
    /// <summary>
    /// The selection callback closes the dialog and runs only while the dialog is shown, after
    /// dialog has been assigned. Returns null when the dialog closes without a choice. A chosen run
    /// from another package or base URL is rejected.
    /// </summary>
    internal async Task<TestRun?> ChooseActionSourceAsync(Window owner)
    {
        string? selected = null;
        RunHistoryWindow? dialog = null;
        var history = CreateRunHistory(id => { selected = id; dialog!.Close(); });
        await history.LoadAsync();
        dialog = new RunHistoryWindow(history) { Owner = owner };
        dialog.ShowDialog();
        if (selected is null) return null;
        TestRun loaded = await store.LoadAsync(selected) ?? throw new InvalidOperationException("Saved run was not found.");
        if (loaded.Package.Id != package!.Id || loaded.BaseUrl != BaseUrl) throw new InvalidOperationException("Choose a run of this package on the current API environment.");
        return loaded;
    }
    /// <summary>
    /// With no value dependencies the current run is enough, even if it is null. Otherwise saved
    /// runs are scanned in pages of 50 for at most 1000 entries (offsets 0 to 950). The first run
    /// of the same package and base URL that offers a candidate for every dependency is returned. A
    /// short page ends the scan early.
    /// </summary>
    internal async Task<TestRun?> FindGuidedActionSourceAsync(RequestDefinition request)
    {
        if (!ValueBindings.Dependencies(request).Any()) return run;
        for (int offset = 0; offset < 1000; offset += 50)
        {
            var summaries = await store.ListAsync(offset, 50);
            foreach (var summary in summaries)
            {
                var loaded = await store.LoadAsync(summary.Id);
                if (loaded is null || loaded.Package.Id != package!.Id || loaded.BaseUrl != BaseUrl) continue;
                if (ValueBindings.Dependencies(request).All(id => GuidedActionBindings.Candidates(loaded, id, request).Any())) return loaded;
            }
            if (summaries.Count < 50) break;
        }
        return null;
    }
    /// <summary>
    /// The source run must match the package and base URL, and the request's identity must exist
    /// under its alias. Busy and a fresh cancellation source are held until the finally block,
    /// which also refreshes the run state.
    /// </summary>
    internal async Task<string> ExecuteGuidedRequestAsync(TestCase action, RequestDefinition request, TestRun? source)
    {
        if (Busy || Database.Busy) throw new InvalidOperationException("Wait for the current operation.");
        if (source is not null && (source.Package.Id != package!.Id || source.BaseUrl != BaseUrl)) throw new InvalidOperationException("The source run must belong to this package and API environment.");
        var selected = Identities.SingleOrDefault(i => i.Alias == request.IdentityRef) ?? throw new InvalidOperationException("Configure the selected identity first.");
        Busy = true; cancellation = new();
        try
        {
            // Validate the selected identity before any independent setup request.
            var actionSession = await selected.ResolveAsync(cancellation.Token);
            var issues = await IdentityBindings.ApplicabilityAsync(action, ResolveSetupIdentity);
            // Applicability issues need explicit confirmation; declining returns a message without
            // sending anything.
            if (issues.Count > 0 && MessageBox.Show(PreparationOwner(), string.Join("\n", issues) + "\n\nRun this action anyway? Its expected results remain unchanged.", "Review action applicability", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return "Action cancelled.";
            }
            // The cloned action drops its preparation and carries the resolved request, so only
            // this single request runs.
            RequestDefinition resolved = GuidedActionBindings.Resolve(request, source);
            TestCase single = PackageJson.Clone(action); single.Preparation = null; single.Request = resolved;
            // Wraps the single case in its own package so the guided action is saved as a separate
            // run. The description records the package id and the source run, or manual values.
            TestRun actionRun = await coordinator.StartAsync(new TestPackage { SchemaVersion = package!.SchemaVersion, Title = "Guided Action · " + action.Title, Description = "Package: " + package.Id + "; source run: " + (source?.Id ?? "manual values"), BaseUrl = BaseUrl, Cases = [single] },
                BaseUrl);
            // The applicability issues are passed to ExecuteAsync so the attempt records them.
            Attempt attempt = await coordinator.ExecuteAsync(actionRun, single, resolved, single.Assertions, actionSession, cancellation.Token, null, null, false, issues.Count > 0, true, issues);
            // Marks the run finished before saving, then returns a summary of the verdict, status,
            // error and body.
            actionRun.FinishedAt = DateTimeOffset.UtcNow; await coordinator.SaveAsync(actionRun);
            return $"{attempt.Verdict} · saved action run {actionRun.Id}\nHTTP {attempt.Response?.StatusCode}\n{attempt.Response?.Error}\n{attempt.Response?.Body}";
        }
        finally { cancellation.Dispose(); cancellation = null; Busy = false; NotifyRun(); }
    }

    /// <summary>
    /// Answers the permission confirmation instead of the message box, as RunAnywayConfirmation
    /// does for Run anyway; the self-exercises set it.
    /// </summary>
    internal Func<bool>? PermissionConfirmation { get; set; }

    internal async Task ApplyGuidedPermissionsAsync(TestCase action, PreparationPlan plan, string? identityRef)
    {
        if (Busy || Database.Busy) throw new InvalidOperationException("Finish the current operation first.");
        // The explicit identity is placed first. Null or empty values are skipped. Every distinct
        // reference must already exist before anything is asked or changed.
        var referenced = IdentityBindings.References(action).ToList();
        if (identityRef is { Length: > 0 }) referenced.Insert(0, identityRef);
        foreach (var reference in referenced.Distinct())
        {
            if (Identities.All(i => i.Alias != reference)) throw new InvalidOperationException("Create and sign in the '" + reference + "' identity before applying this action.");
        }
        // The PermissionConfirmation hook, when set, replaces the message box. Declining returns
        // without preparing any session.
        if (!(PermissionConfirmation?.Invoke() ?? MessageBox.Show(PreparationOwner(), "Permanently change the configured application permissions using the listed existing identities? The direction tests remain unchanged and must pass afterwards.", "Apply optional permissions", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)) return;
        // Sessions are prepared in reference order with CancellationToken.None, so this step
        // cannot be cancelled here.
        foreach (var reference in referenced)
        {
            var candidate = Identities.First(i => i.Alias == reference);
            await candidate.PrepareSessionAsync(CancellationToken.None);
        }
        // ApplyPreparationAsync sets Busy itself and refuses to start while it is set.
        await ApplyPreparationAsync(identityRef ?? "", plan, action);
    }

    /// <summary>
    /// Adds one identity for each distinct alias referenced by draft cases or guided actions that
    /// no identity uses yet. The match is exact and case-sensitive.
    /// </summary>
    internal void IncludeReferencedIdentities()
    {
        foreach (string alias in Cases.Select(c => c.Definition()).Concat(package!.GuidedActions ?? []).SelectMany(IdentityBindings.References).Distinct().ToList())
            if (Identities.All(i => i.Alias != alias)) AddIdentity(alias);
    }

    /// <summary>
    /// Returns the lowest free number, compared case-insensitively. With identity-1 and identity-2
    /// present it returns identity-3; with only identity-2 it returns identity-1.
    /// </summary>
    private string NextIdentityAlias()
    {
        int index = 1;
        while (Identities.Any(i => i.Alias.Equals($"identity-{index}", StringComparison.OrdinalIgnoreCase))) index++;
        return "identity-" + index;
    }
    /// <summary>
    /// Validation trims internally, so the trimmed name is also what gets added.
    /// </summary>
    internal IdentityEditor CreateIdentity(string name)
    {
        ValidateIdentityName(name);
        return AddIdentity(name.Trim());
    }
    /// <summary>
    /// After trimming, a name needs 1 to 80 characters, no control characters, and must not be
    /// "none" in any case. It must also be unique ignoring case; current is excluded so an identity
    /// can be renamed to a different casing of its own name.
    /// </summary>
    private void ValidateIdentityName(string name, IdentityEditor? current = null)
    {
        name = name.Trim();
        if (name.Length is < 1 or > 80 || name.Any(char.IsControl) || name.Equals("none", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Use a name of 1–80 characters; 'none' is reserved.");
        if (Identities.Any(i => !ReferenceEquals(i, current) && i.Alias.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("An identity already uses that name.");
    }

    /// <summary>
    /// Counts draft definitions and guided actions that reference the alias, once per definition.
    /// </summary>
    internal int IdentityUses(IdentityEditor identity) =>
        Cases.Select(c => c.Definition()).Concat(package!.GuidedActions ?? []).Count(c => IdentityBindings.References(c).Contains(identity.Alias));

    /// <summary>
    /// Works in three modes. A rename value renames and takes precedence. Otherwise clearToken
    /// wipes the token. Otherwise the identity is deleted. The built-in identity and identities not
    /// in the list are rejected.
    /// </summary>
    internal async Task ChangeIdentityAsync(IdentityEditor identity, string? rename = null, IdentityEditor? replacement = null, bool clearToken = false)
    {
        if (Busy || Database.Busy) throw new InvalidOperationException("Wait for the current operation to finish.");
        if (!identity.IsConfigurable || !Identities.Contains(identity)) throw new InvalidOperationException("The built-in 'none' identity cannot be changed.");
        string old = identity.Alias;
        if (rename is not null)
        {
            rename = rename.Trim();
            ValidateIdentityName(rename, identity);
        }
        bool deleting = rename is null && !clearToken;
        // A replacement is required only when the identity is in use. It must be another listed
        // identity, and it cannot be the built-in one while sign-in steps exist.
        if (deleting && IdentityUses(identity) > 0)
        {
            if (replacement is null || ReferenceEquals(replacement, identity) || !Identities.Contains(replacement))
                throw new InvalidOperationException("Choose a replacement for the tests using this identity.");
            if (!replacement.IsConfigurable && Cases.Any(c => c.Baseline.Kind == TestStepKind.SwaggerAuthentication))
                throw new InvalidOperationException("Sign-in steps need a named replacement identity, not 'none'.");
        }
        // Holds the alias that references move to: the new name, or the replacement's alias. It is
        // null when a token is cleared without a replacement or an unused identity is deleted
        // without one.
        string? replacementAlias = rename ?? replacement?.Alias;
        // Dots and braces are refused only when the old alias is referenced somewhere.
        if (replacementAlias is not null && replacementAlias.IndexOfAny(['.', '{', '}']) >= 0 &&
            Cases.Select(c => c.Definition()).Concat(package!.GuidedActions ?? []).Any(c => IdentityBindings.References(c).Contains(old)))
            throw new InvalidOperationException("An identity used in a key binding cannot contain dots or braces.");

        var savedBefore = await profiles!.LoadAsync<List<SavedEnvironment>>() ?? [];
        // Checked against saved environments, not just live identities. Otherwise a rename could
        // give one saved environment two identities with the same alias.
        if (rename is not null && savedBefore.Any(e => e.Identities.Any(i => i.Alias != old && i.Alias.Equals(rename, StringComparison.OrdinalIgnoreCase))))
            throw new InvalidOperationException("A saved environment already uses that name. Choose another name.");
        // Each changed environment gets a new identity list, so the list loaded in savedBefore is
        // never mutated. Environments that don't contain the old alias pass through unchanged.
        List<SavedEnvironment>? changedProfiles = savedBefore
            .Select(e => e.Identities.Any(i => i.Alias == old)
                ? e with { Identities = rename is not null ? [.. e.Identities.Select(i => i.Alias == old ? i with { Alias = rename } : i)]
                    : clearToken ? [.. e.Identities.Select(i => i.Alias == old ? i with { Secret = "" } : i)]
                    : [.. e.Identities.Where(i => i.Alias != old)] }
                : e)
            .ToList();
        // Saved only when environments existed. Each changed environment gets the renamed alias,
        // an emptied secret or the identity removed, matching the mode.
        if (savedBefore.Count > 0)
            await profiles.SaveAsync(changedProfiles);
        // Only sessions for the current base URL's origin are touched. Rename and clear edit the
        // first matching entry, while delete removes all matches.
        if (rememberedSessions is not null)
        {
            string origin = RememberedSessions.Origin(BaseUrl);
            rememberedSessions.Update(sessions => {
                if (rename is not null || clearToken)
                {
                    var saved = sessions.FindIndex(s => s.Origin == origin && s.Alias == old);
                    if (saved >= 0) sessions[saved] = rename is not null ? sessions[saved] with { Alias = rename } : sessions[saved] with { Secret = "" };
                }
                else sessions.RemoveAll(s => s.Origin == origin && s.Alias == old);
            });
        }
        // Draft cases pointing at the old alias follow the rename before the identity itself is
        // renamed.
        if (rename is not null)
        {
            foreach (var c in Cases.Where(c => c.IdentityRef == old)) c.IdentityRef = rename;
            identity.Rename(rename);
        }
        else
        {
            // Both clearing and deleting wipe the secret and refresh the session. On deletion,
            // cases move to the replacement. If the removed identity was selected, the replacement
            // is selected, or the first identity when there is none.
            identity.Secret = ""; identity.RefreshSession();
            if (deleting)
            {
                foreach (var c in Cases.Where(c => c.IdentityRef == old)) c.IdentityRef = replacement!.Alias;
                bool selected = ReferenceEquals(SelectedIdentity, identity);
                Identities.Remove(identity);
                if (selected) SelectedIdentity = replacement ?? Identities[0];
            }
        }
        // Bindings in baselines and guided actions move to the new alias. Clearing a token never
        // rewrites them.
        if (replacementAlias is not null && !clearToken)
            foreach (var c in Cases.Select(c => c.Baseline).Concat(package!.GuidedActions ?? []))
                IdentityBindings.Rename(c, old, replacementAlias);
        // Raised before saving so views show the changed identity, and the message describes which
        // mode ran.
        Changed(nameof(SelectedIdentity));
        await SaveDraftAsync();
        Message = rename is not null ? "Identity renamed. Draft references and saved environments updated; previous attempts retain their original identity names."
            : deleting ? "Identity and its saved credentials removed. Browser cookies are retained; clear them in the Swagger sign-in window if needed."
            : "Token and native login cleared, including saved environments. Browser cookies are unchanged.";
    }

    public AsyncCommand PrepareCase { get; private set; }
    public AsyncCommand RestorePreparation { get; private set; }
    public ActionCommand ConfigurePreparation { get; private set; }
    /// <summary>
    /// An unreadable recovery record counts as pending, as does any preparation whose status is not
    /// "restored".
    /// </summary>
    public bool HasPendingPreparation => preparationRecoveryUnreadable || preparations.Any(p => p.Status != "restored");
    public bool HasCasePreparation => SelectedCase?.Baseline.Preparation is not null;

    /// <summary>
    /// Builds a self-contained demo against a local SQLite connection. The case body fills fixture
    /// placeholders from the demo-fixtures query. The verify-name check runs demo-verify, whose id
    /// parameter refers to the response's /id, and expects the name scalar to equal the JSON string
    /// given.
    /// </summary>
    public static TestPackage DatabaseDemoPackage() => new()
    {
        SchemaVersion = "1.1",
        Id = "database-demo",
        Title = "Database-backed API test",
        BaseUrl = "http://localhost:5188",
        Description = "Read a local SQLite fixture, echo it through the demo API, then verify the response ID against the database.",
        Queries = [
            new() { Id = "demo-fixtures", Title = "Choose a demo fixture", ConnectionRef = "demo-sqlite",
                Sql = "SELECT id, name, enabled FROM demo_fixture ORDER BY id" },
            new() { Id = "demo-verify", Title = "Verify returned ID in database", ConnectionRef = "demo-sqlite",
                Sql = "SELECT name FROM demo_fixture WHERE id = @id",
                Parameters = [new() { Name = "id", Type = ParameterType.String, Value = "{{response./id}}" }] }
        ],
        Cases =
        [
            new()
            {
                Id = "db-round-trip",
                Title = "01 · Verify an API result against the database",
                FixtureQueryId = "demo-fixtures",
                Instructions = "Select the first fixture row in Query Studio. Send the request, then run Verify database. HTTP success alone remains inconclusive until the database check passes.",
                Request = new RequestDefinition
                {
                    Method = "POST", Url = "/echo", SendBody = true,
                    Body = "{\n  \"id\": \"{{fixture.id}}\",\n  \"name\": \"{{fixture.name}}\"\n}"
                },
                Assertions = [new()],
                DatabaseChecks = [new()
                {
                    // ExpectedJson is a JSON literal, which is why the expected name keeps its
                    // escaped quotes.
                    Id = "verify-name", QueryId = "demo-verify", Kind = DatabaseCheckKind.ScalarEquals,
                    Column = "name", ExpectedJson = "\"Example fixture\""
                }]
            }
        ]
    };
}
