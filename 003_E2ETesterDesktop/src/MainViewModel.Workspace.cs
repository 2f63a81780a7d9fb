/*
 * Supplies the main view model's workspace tools: the playground window, OpenAPI import, reports,
 * named environments and library packages, backups and diagnostics. A read-only setup review walks
 * every case and guided action, checks applicability against the supplied claims and resolves each
 * preparation, reading the current value of each database target once. InitializeTools and
 * InitializeWorkspace build the commands, and most of them can run only while Busy is false.
 * InitializeWorkspace creates the profiles store, which the environment commands and
 * RefreshWorkspaceAsync need.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using E2ETester.Application;
using E2ETester.Core;
using E2ETester.Infrastructure;
using Microsoft.Win32;

namespace E2ETester.Desktop;

public sealed partial class MainViewModel : Observable, IDisposable
{
    internal async Task<string> TesterSetupPreviewAsync()
    {
        // The header is written once; every test then adds its own block, and each block ends with
        // a blank line.
        var text = new System.Text.StringBuilder("Read-only tester setup review\n\nJWT claims are supplied values, not independently verified identity. No permission changes or API calls are made by this review. Database preparations resolve exactly one row.\n\n");
        // Holds the formatted target strings, so a row targeted by several tests has its original
        // value read and shown only once.
        var targets = new HashSet<string>();
        // Guided actions follow the package's cases; a null GuidedActions list counts as empty.
        foreach (var test in CurrentPackage().Cases.Concat(package.GuidedActions ?? []))
        {
            text.AppendLine(test.Title);
            var warnings = await IdentityBindings.ApplicabilityAsync(test, ResolveSetupIdentity);
            foreach (var warning in warnings) text.AppendLine($"CHECK APPLICABILITY: {warning}");
            // The confirmation appears only for tests that declare AppliesWhen conditions and get
            // no warnings. Tests without conditions get neither line.
            if (test.AppliesWhen?.Count > 0 && warnings.Count is 0) text.AppendLine("Group/client assumptions match the supplied claims.");
            var original = test.Preparation;
            if (original is not null)
            {
                // A failure while resolving or reading becomes a SETUP NEEDED line for this test,
                // and the review goes on with the next test.
                try
                {
                    var plan = await ResolvePreparation(original);
                    // A null key binding means the row key is fixed in the package and is not
                    // derived from the signed-in identity.
                    if (IdentityBindings.KeyBinding(original) is null) text.AppendLine("Static target: verify this key belongs to the tester. It is not linked to the current login.");
                    // The continue skips the blank line at the end of the loop, so this branch
                    // writes its own blank line first.
                    if (plan.Kind is not PreparationKind.DatabaseValue) { text.AppendLine("API preparation: review capture and restoration in Prepare."); text.AppendLine(); continue; }
                    var target = $"{plan.ConnectionRef}: {plan.Table}.{plan.KeyColumn} = {plan.KeyJson}; column {plan.ValueColumn}";
                    text.AppendLine(target);
                    if (targets.Add(target))
                    {
                        // Finds the most recent preparation that is not yet "restored" and has the
                        // same connection, table, key column, key JSON and value column. If two
                        // earlier preparations hit this row, LastOrDefault picks the later one.
                        var pending = preparations.LastOrDefault(p => p.Status != "restored" && p.Plan.ConnectionRef == plan.ConnectionRef && p.Plan.Table == plan.Table && p.Plan.KeyColumn == plan.KeyColumn && p.Plan.KeyJson == plan.KeyJson && p.Plan.ValueColumn == plan.ValueColumn);
                        // The live value is read through the preparation target only when no
                        // pending recovery holds a captured original.
                        var captured = pending?.OriginalJson ?? await Target(new PreparationRecovery { Plan = plan, BaseUrl = BaseUrl }).ReadAsync(plan, default);
                        text.AppendLine("Original value for restoration: " + captured + (pending is null ? " (read now; captured and verified again before Apply)" : " (from pending recovery)"));
                    }
                }
                catch (Exception e) { text.AppendLine("SETUP NEEDED: " + e.Message); }
            }
            text.AppendLine();
        }
        text.AppendLine("Use Prepare to review and apply a role change. Use Restore changes (also available inside Guided Actions) to restore the captured original. Never substitute a fixed restore value from someone else's package. Applicability warnings can be overridden with Run anyway; assertions remain unchanged.");
        return text.ToString();
    }
    private async Task ReviewTesterSetupAsync()
    {
        // The finally block clears Busy even if building the text or showing the dialog throws.
        // While Busy is set, Busy-gated commands are disabled.
        Busy = true;
        try
        {
            var text = await TesterSetupPreviewAsync();
            new TextDocumentWindow("Review tester setup", ("Account, original values and applicability", text)) { Owner = PreparationOwner() }.ShowDialog();
        }
        finally { Busy = false; }
    }
    /// <summary>
    /// Example: inside the playground the title ends with "· API workspace"; in any other window it
    /// ends with "· Guided API testing".
    /// </summary>
    public string WindowTitle => $"E2E Tester {AppInfo.VersionLabel}{(IsPlayground ? " · API workspace" : " · Guided API testing")}";
    public ActionCommand ManageIdentities { get; private set; }
    public ActionCommand ShowAbout { get; private set; }
    public bool IsPlayground { get; private set; }
    /// <summary>
    /// The send button names the sign-in step when the selected case's baseline is a Swagger
    /// authentication step.
    /// </summary>
    public string SendLabel => SelectedCase?.Baseline.Kind == TestStepKind.SwaggerAuthentication ? "Complete sign-in step" : "Send request";
    public ActionCommand OpenPlayground { get; private set; }
    public ActionCommand ImportOpenApi { get; private set; }
    public ActionCommand ViewReport { get; private set; }
    public ActionCommand OpenSavedFiles { get; private set; }
    public ActionCommand AgentHelp { get; private set; }
    /// <summary>
    /// Several dialogs look up the MainWindow whose DataContext is this view model. With a
    /// playground window also open, each dialog attaches to its own workspace's window.
    /// </summary>
    private void InitializeTools()
    {
        OpenSavedFiles = new(() => Process.Start(new ProcessStartInfo(workspacePath) { UseShellExecute = true }));
        // Expired identities are pruned before the manager opens. The command is enabled only
        // while neither this view model nor the database panel is busy.
        ManageIdentities = new(() => { PruneExpiredIdentities(); new IdentityManagerWindow(this) { Owner = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(w => w.DataContext == this) }.ShowDialog(); }, () => !Busy && !Database.Busy);
        ShowAbout = new(() => new AboutWindow { Owner = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(w => w.DataContext == this) }.ShowDialog());
        OpenPlayground = new(() =>
        {
            // The directory is fixed under local application data, so every playground opened from
            // any suite uses the same folder.
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "E2ETester", "Workspaces", "playground");
            try
            {
                // Any IOException raised while creating, loading or showing the playground is
                // reported as the workspace already being open.
                var workspace = new MainViewModel(directory, RememberedSessions.DefaultDirectory) { IsPlayground = true };
                // The playground starts with one untitled case and copies the current suite's
                // BaseUrl.
                workspace.LoadPackage(new TestPackage { Title = "API workspace", BaseUrl = BaseUrl, Cases = [new TestCase { Title = "Untitled request", Instructions = "Explore freely. Requests and drafts are saved separately from test suites. Use Import OpenAPI to start from a specification." }] }, true);
                new MainWindow(workspace, true, true, null, null).Show();
            }
            catch (IOException)
            {
                Message = "The API workspace is already open. Use its window to continue.";
            }
        }, () => !Busy);
        ImportOpenApi = new(() =>
        {
            // Outside the playground, import only opens the playground, which keeps imported
            // requests apart from the suite.
            if (!IsPlayground) { Message = "Open API workspace to import and explore requests separately from this suite."; OpenPlayground.Execute(null); return; }
            var window = new OpenApiWindow(BaseUrl) { Owner = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(w => w.DataContext == this) };
            var accepted = window.ShowDialog() == true;
            // A whole imported package replaces the loaded package. A single selected operation is
            // added at 96–97 as a new case.
            if (accepted && window.ImportedPackage is { } imported) { LoadPackage(imported, true); Message = "Imported package. Review warnings and add missing assertions before running."; return; }
            if (accepted && window.Selected is { } operation)
            {
                // The current run is cleared. The operation's URL is resolved against its base URL
                // and stored as an absolute URI.
                run = null; operation.Case.Request.Url = RequestUrls.Resolve(operation.BaseUrl, operation.Case.Request).AbsoluteUri;
                var editor = new CaseEditor(operation.Case); Cases.Add(editor); SelectedCase = editor; NotifyRun(); Message = "OpenAPI request imported. Review the server address and every value before sending.";
            }
        }, () => !Busy);
        // Enabled only when a run exists; ShowReport checks again because it can be called
        // directly.
        ViewReport = new(ShowReport, () => !Busy && run is not null);
        AgentHelp = new(() => AgentResources.ShowHelp(System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(w => w.DataContext == this)));
    }
    private void ShowReport()
    {
        if (run is null) return;
        // Each tab renders the same run: a simple text report, a full text report and JSON.
        new TextDocumentWindow("Test report", ("Simple report", Reports.SimpleText(run)), ("Full report", Reports.Text(run)), ("Structured JSON", Reports.Json(run))) { Owner = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(w => w.DataContext == this) }.ShowDialog();
    }
    /// <summary>
    /// Outside the playground, when the first case is a Swagger authentication step, the cases at
    /// index 0 and 1 count as setup.
    /// </summary>
    private bool IsSetupCase(CaseEditor item) => !IsPlayground && Cases.FirstOrDefault()?.Baseline.Kind == TestStepKind.SwaggerAuthentication && Cases.IndexOf(item) < 2;
    public void LoadNewSuite()
    {
        var suiteFile = Path.Combine(RememberedSessions.Root, "Packages", "default-suite.jsee");
        // The local default suite is used only when useLocalDefaultSuite is set and the file
        // exists; otherwise a built-in suite with a placeholder base URL is loaded.
        if (useLocalDefaultSuite && File.Exists(suiteFile)) { OpenPackageFile(suiteFile); return; }
        LoadPackage(SuiteDefaults.Create("New API test suite", "https://api.example.test"), true);
    }

    public void OpenPackageFile(string path)
    {
        // The size is checked before reading, and files larger than 5,000,000 bytes are rejected.
        if (new FileInfo(path).Length > 5_000_000) throw new InvalidDataException("Package exceeds 5 MB.");
        LoadPackage(SuiteDefaults.Ensure(PackageJson.Import(File.ReadAllText(path))), true);
        RememberPackageFile(path);
        Message = "Package opened. Nothing has been sent. Start with Swagger sign-in.";
    }
    public LibraryEntry? SelectedLibrary { get; set; }
    public string EnvironmentName { get => environmentName; set => Set(ref environmentName, value); }
    public string Diagnostics { get => diagnostics; private set => Set(ref diagnostics, value); }
    public AsyncCommand OpenWorkspace { get; private set; }
    public AsyncCommand SaveEnvironment { get; private set; }
    public AsyncCommand LoadEnvironment { get; private set; }
    public AsyncCommand ForgetEnvironment { get; private set; }
    public AsyncCommand SaveLibrary { get; private set; }
    public AsyncCommand LoadLibrary { get; private set; }
    public AsyncCommand BackupWorkspace { get; private set; }
    public AsyncCommand ExportDiagnostics { get; private set; }
    private void InitializeWorkspace(string directory)
    {
        // Created first because RefreshWorkspaceAsync and the environment commands use profiles.
        profiles = new(directory);
        OpenWorkspace = Command(async () => { await RefreshWorkspaceAsync(); new WorkspaceWindow { DataContext = this, Owner = App.Current.MainWindow }.ShowDialog(); });
        SaveEnvironment = Command(async () =>
        {
            if (string.IsNullOrWhiteSpace(EnvironmentName)) throw new InvalidOperationException("Name this environment first.");
            // The result is discarded; the call matters only for any exception it raises before
            // anything is saved.
            RequestUrls.Resolve(BaseUrl, new RequestDefinition { Url = BaseUrl });
            var environments = await profiles.LoadAsync<List<SavedEnvironment>>() ?? [];
            // Entries with the same name are removed first, so a save replaces the earlier
            // environment and names stay unique.
            environments.RemoveAll(e => e.Name == EnvironmentName);
            // Only configurable identities are saved, with their secrets, together with every
            // database connection profile.
            environments.Add(new(EnvironmentName, BaseUrl,
                Identities.Where(i => i.IsConfigurable).Select(i => new SavedIdentity(i.Alias, i.Kind, i.Secret, i.HeaderName, i.Prefix, i.Authority, i.ClientId, i.Scope, i.RedirectUri, i.ExpectedSubject, i.AutomaticRefresh, i.AllowLocalHttp)).ToList(),
                Database.Connections.Select(c => c.Profile).ToList()));
            await profiles.SaveAsync(environments);
            await RefreshWorkspaceAsync();
            Message = "Environment saved with Windows user encryption. Saved browser sessions and valid tokens remain available across restarts.";
        });
        LoadEnvironment = Command(async () =>
        {
            // SingleOrDefault throws if the name appears more than once; the remove-then-add at
            // 143–144 keeps names unique.
            var environment = await profiles.LoadAsync<List<SavedEnvironment>>() is { } all ? all.SingleOrDefault(e => e.Name == EnvironmentName) : null;
            if (environment is null) throw new InvalidOperationException("Choose a saved environment.");
            if (run is not null) throw new InvalidOperationException("Start a new run before switching environments.");
            // A fresh default IdentityEditor always comes first, so the fallback to Identities[0]
            // at 159 always finds an entry.
            BaseUrl = environment.BaseUrl; Identities.Clear(); Identities.Add(new IdentityEditor());
            foreach (var identity in environment.Identities) Identities.Add(new IdentityEditor { Alias = identity.Alias, Kind = identity.Kind, Secret = identity.Secret, HeaderName = identity.HeaderName, Prefix = identity.Prefix, Authority = identity.Authority, ClientId = identity.ClientId, Scope = identity.Scope, RedirectUri = identity.RedirectUri, ExpectedSubject = identity.ExpectedSubject, AutomaticRefresh = identity.AutomaticRefresh, AllowLocalHttp = identity.AllowLocalHttp });
            Database.Connections.Clear(); foreach (var profile in environment.Databases) Database.Connections.Add(new ConnectionEditor { Alias = profile.Alias, Provider = profile.Provider, ConnectionString = profile.ConnectionString, ReadOnlyCredentialsConfirmed = profile.ReadOnlyCredentialsConfirmed });
            // The selected case's identity alias is selected again if it exists; otherwise the
            // default entry is chosen.
            SelectedIdentity = Identities.FirstOrDefault(i => i.Alias == SelectedCase?.IdentityRef) ?? Identities[0];
            Database.SelectedConnection = Database.Connections.FirstOrDefault(c => c.Alias == Database.Draft.ConnectionRef);
            Message = "Environment restored locally. Valid remembered identities can be reused.";
        });
        // Removing a name that is not saved leaves the list unchanged, but the list is still saved
        // and refreshed.
        ForgetEnvironment = Command(async () => { var all = await profiles.LoadAsync<List<SavedEnvironment>>() ?? []; all.RemoveAll(e => e.Name == EnvironmentName); await profiles.SaveAsync(all); await RefreshWorkspaceAsync(); Message = "Saved environment removed. In-memory tokens remain until forgotten or the app closes."; });

        SaveLibrary = Command(async () =>
        {
            var exported = SuiteDefaults.Ensure(CurrentPackage());
            // The secret of every identity is passed with the package snapshot.
            await store.SavePackageAsync(exported, Identities.Select(i => i.Secret));
            await SaveDraftExplicitlyAsync(); await RefreshWorkspaceAsync(); Message = "A package snapshot with all entered values was added to your library.";
        });
        LoadLibrary = Command(async () =>
        {
            if (SelectedLibrary is null) return;
            // The current draft is saved before the library package replaces it.
            await SaveDraftAsync();
            var package = await store.LoadPackageAsync(SelectedLibrary.Id);
            // Playground packages load as stored; suite packages first get suite defaults through
            // Ensure.
            if (package is not null) LoadPackage(IsPlayground ? package : SuiteDefaults.Ensure(package), true);
            Message = "Library package opened as a new session. Nothing has run.";
        });
        // The file name holds the local timestamp in yyyyMMdd-HHmmss form. The draft is saved
        // before the backup so the backup includes it.
        BackupWorkspace = Command(async () => { var dialog = new SaveFileDialog { Filter = "Workspace backup|*.db", FileName = $"e2e-backup-{DateTime.Now:yyyyMMdd-HHmmss}.db" }; if (dialog.ShowDialog() == true) { await SaveDraftAsync(); await store.BackupAsync(dialog.FileName); Message = "Consistent journal backup created. It includes business evidence but excludes encrypted profiles. See workspace documentation to restore."; } });
        // The diagnostics text comes from the store and is written with WriteAtomicAsync.
        ExportDiagnostics = Command(async () => { var dialog = new SaveFileDialog { Filter = "Safe diagnostics|*.json", FileName = "diagnostics.json" }; if (dialog.ShowDialog() == true) { var file = dialog.FileName; await Reports.WriteAtomicAsync(file, await store.DiagnosticsAsync()); Message = "Diagnostics exported without requests, paths or credentials."; } });
    }
    /// <summary>
    /// Rebuilds the library list, the environment names and the diagnostics text. The
    /// null-forgiving profiles reference depends on InitializeWorkspace having run.
    /// </summary>
    private async Task RefreshWorkspaceAsync() { Library.Clear(); foreach (var package in await store.ListPackagesAsync()) Library.Add(package); Environments.Clear(); foreach (var environment in await profiles!.LoadAsync<List<SavedEnvironment>>() ?? []) Environments.Add(environment.Name); Diagnostics = await store.DiagnosticsAsync(); }
    public static string[] Methods { get; } = ["GET", "POST", "PUT", "PATCH", "DELETE", "HEAD", "OPTIONS", "TRACE"];
    public static AuthKind[] AuthKinds { get; } = Enum.GetValues<AuthKind>();
    public static CheckKind[] CheckKinds { get; } = Enum.GetValues<CheckKind>();
    private async Task ImportSwaggerTokenAndContinueAsync()
    {
        // The request is sent automatically only when the token import succeeds and the selected
        // case is still the Swagger sign-in step.
        if (await ImportSwaggerTokenAsync() && SelectedCase?.Baseline.Kind == TestStepKind.SwaggerAuthentication)
            await SendAsync();
    }
    /// <summary>
    /// Only the case's last attempt in the run counts, so an earlier completed attempt followed by
    /// a newer one in another state gives false.
    /// </summary>
    private bool HasCompletedLatestAttempt(CaseEditor c)
        => run.Attempts.LastOrDefault(a => a.CaseId == c.Baseline.Id)?.State == AttemptState.Completed;
    private bool IsDraftConnection(ConnectionEditor c) => c.Alias == Database.Draft.ConnectionRef;
    private void CopyCurlForSelectedAttempt()
    {
        // Uses the first captured request of the selected attempt's response, and does nothing
        // when there is none.
        var request = SelectedAttempt?.Response?.Requests.FirstOrDefault(); if (request is null) return;
        // The timeout comes from the attempt's request definition.
        System.Windows.Clipboard.SetText(RequestDiagnostics.Curl(request, SelectedAttempt!.Request.TimeoutSeconds));
        Message = "cURL copied with captured values (Bash syntax).";
    }
    /// <summary>
    /// Text that parses as JSON is kept as is; anything else becomes a JSON string. Example: 42
    /// becomes the number 42, while abc becomes the string "abc".
    /// </summary>
    internal static JsonElement JsonLiteral(string text)
    {
        try { return JsonSerializer.Deserialize<JsonElement>(text); }
        catch (JsonException) { return JsonSerializer.SerializeToElement(text); }
    }
}
