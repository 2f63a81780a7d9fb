/*
 * Drives a live WPF main window and its view model through a long scripted smoke run, throwing
 * InvalidOperationException at the first unmet expectation so the run stops there. RunAsync first
 * awaits a fixed series of other smoke classes. It then checks response display, connection
 * seeding, package opening, Swagger URL resolution, manual verdicts, report and help dialogs,
 * remembered sessions, identity rename and delete, and the tools menu. Most steps wait for the
 * dispatcher to reach ApplicationIdle so bindings and layout settle before assertions or PNG
 * captures, which Save writes beside the given path with a suffix. Temporary workspaces live in
 * fresh GUID-named folders under the temp path.
 */
using System.IO;
using System.Windows.Controls;
using E2ETester.Application;
using E2ETester.Core;
using E2ETester.Infrastructure;

namespace E2ETester.Desktop;

/// <summary>
/// Static holder for the smoke sequence; the helpers below are shared by RunAsync and the three
/// Check methods.
/// </summary>
internal static class FeatureSmoke
{
    /// <summary>
    /// Steps share the window and model, so later checks depend on state left by earlier ones, such
    /// as the selected case, the selected attempt and the selected identity; path is the base name
    /// that every screenshot suffix is appended to.
    /// </summary>
    public static async Task RunAsync(MainWindow window, MainViewModel model, string path)
    {
        // The sub-smokes run one after another in this order, each awaited before the next starts.
        await KeyboardShortcutsSmoke.RunAsync(window, model, path);
        await UsabilityPolishSmoke.RunAsync(window, path);
        await BodyEditorSmoke.RunAsync(window, path);
        await TabLayoutSmoke.RunAsync(window, path);
        await RoleIdentitySmoke.RunAsync();
        await TesterSetupSmoke.RunAsync(window, path);
        await SessionAndOverrideSmoke.RunAsync();
        await GuidedActionsSmoke.RunAsync(window);
        await UpdateSettingsSmoke.RunAsync(window, path);
        await PreparationSmoke.RunAsync(window, path);
        await CheckNavigationAsync(window, path);
        await CheckUiPreferencesAsync(window);
        await CheckReadinessAsync();
        // Kept so the selection can be put back once the response-display checks finish.
        CaseEditor originalCase = model.SelectedCase;
        // The visual-tree search only finds the checkbox once the window has been rendered and its
        // template applied.
        if (!Descendants(window).OfType<CheckBox>().Any(c => Equals(c.Content, "Run anyway"))) throw new InvalidOperationException("Run anyway control is missing.");
        model.RunAnyway = true;
        // Two selections guarantee at least one real change of case even if the original case is
        // itself the first HTTP case, so a reset of RunAnyway can be observed.
        model.SelectedCase = model.Cases.First(c => c != originalCase);
        model.SelectedCase = model.Cases.First(c => c.Baseline.Kind == TestStepKind.Http);
        if (model.RunAnyway) throw new InvalidOperationException("Run anyway must reset when selecting another case.");
        // The snapshot is kept in a local so the later check can prove that display toggles never
        // rewrote the captured Body.
        ResponseSnapshot jsonResponse = new() { Body = "{\"items\":[{\"name\":\"Example result\",\"active\":true}],\"description\":\"A long response value that should wrap to the available width instead of requiring horizontal scrolling.\"}", StatusCode = 200 };
        model.SelectedAttempt = new Attempt { Response = jsonResponse, State = AttemptState.Completed };
        // An empty delegate queued at ApplicationIdle completes only after pending binding and
        // layout work, which makes the following checks see the updated view.
        await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // The raw body contains no newline, so finding one in ResponseText proves pretty-printing
        // reformatted it.
        if (!model.PrettyPrintResponse || !model.WrapResponse || !model.ResponseText.Contains('\n') || window.ResponseBodyText.TextWrapping != System.Windows.TextWrapping.Wrap) throw new InvalidOperationException("Response must default to pretty JSON and wrapped lines.");
        Save(window, path + ".pretty-response.png");
        model.PrettyPrintResponse = false;
        model.WrapResponse = false;
        await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // With both toggles off, the displayed text must equal the raw body exactly, wrapping must
        // be NoWrap, and the original snapshot's Body must be unchanged.
        if (model.ResponseText != "{\"items\":[{\"name\":\"Example result\",\"active\":true}],\"description\":\"A long response value that should wrap to the available width instead of requiring horizontal scrolling.\"}" || window.ResponseBodyText.TextWrapping != System.Windows.TextWrapping.NoWrap || jsonResponse.Body != "{\"items\":[{\"name\":\"Example result\",\"active\":true}],\"description\":\"A long response value that should wrap to the available width instead of requiring horizontal scrolling.\"}") throw new InvalidOperationException("Response display toggles changed captured evidence or did not update the view.");
        // Toggles are restored before the loop so the non-JSON cases are tested with
        // pretty-printing on.
        model.PrettyPrintResponse = true;
        model.WrapResponse = true;
        // Plain text, truncated JSON and an empty body must each come back unchanged even with
        // pretty-printing enabled, i.e. a failed parse falls back to the raw text.
        foreach (var raw in new[] { "Plain text response", "{\"incomplete\":", "" }) {
            model.SelectedAttempt = new Attempt { Response = new ResponseSnapshot { Body = raw } };
            if (model.ResponseText != raw) throw new InvalidOperationException("Non-JSON responses must remain readable verbatim.");
        }
        // Restoring the case and clearing the attempt leaves the shared model clean for the
        // package steps below.
        model.SelectedCase = originalCase;
        model.SelectedAttempt = null;
        string defaultsDirectory = Path.Combine(Path.GetTempPath(), "E2E-defaults-smoke", Guid.NewGuid().ToString("N"));
        // Stores a connection default under an alias for a base URL, without credentials, in a
        // private Connections folder.
        new ConnectionDefaultsStore(Path.Combine(defaultsDirectory, "Connections")).Save("https://seed.example.test", new DatabaseConnectionDetails { Alias = "seed-db", Provider = DatabaseProvider.MySql, Host = "db.example.test", Database = "testing" }, false);
        // A package whose base URL and query alias match the stored default, so opening it should
        // seed that connection.
        TestPackage seededBuilder = new() { BaseUrl = "https://seed.example.test", Cases = [new TestCase()], Queries = [new QueryDefinition { ConnectionRef = "seed-db", Provider = DatabaseProvider.MySql, Sql = "SELECT 1" }] };
        string seededPackage = Path.Combine(defaultsDirectory, "seeded.jsee");
        File.WriteAllText(seededPackage, PackageJson.Write(seededBuilder));
        // This model gets its own workspace and sessions folders so seeding cannot touch the
        // shared model's state.
        using (MainViewModel seeded = new(Path.Combine(defaultsDirectory, "workspace"), Path.Combine(defaultsDirectory, "Sessions"))) {
            seeded.OpenPackageFile(seededPackage);
            // Single() also asserts that exactly one connection was seeded.
            var connection = seeded.Database.Connections.Single();
            var connectionBuilder = new MySqlConnector.MySqlConnectionStringBuilder(connection.ConnectionString);
            // The seeded connection must carry the stored host but empty user and password.
            if (connectionBuilder.Server != "db.example.test" || connectionBuilder.UserID != "" || connectionBuilder.Password != "") throw new InvalidOperationException("Package connection was not seeded without credentials.");
            // Stands in for credentials typed during the session, so the second open can show
            // whether seeding overwrites them.
            connection.ConnectionString = new MySqlConnector.MySqlConnectionStringBuilder(connection.ConnectionString) { UserID = "session-user", Password = "session-secret" }.ToString();
            // Reopening the same package must keep the existing session connection instead of
            // adding or replacing it.
            seeded.OpenPackageFile(seededPackage);
            if (seeded.Database.Connections.Count != 1 || !seeded.Database.Connections[0].ConnectionString.Contains("session-secret")) throw new InvalidOperationException("Seeding replaced an existing session connection.");
        }
        // The file name contains spaces to exercise path handling when opening.
        string openPath = Path.Combine(Path.GetTempPath(), "package with spaces-" + Guid.NewGuid().ToString("N") + ".jsee");
        await File.WriteAllTextAsync(openPath, AgentResources.Template);
        model.OpenPackageFile(openPath);
        // The template is expected to open with two cases and select its Swagger authentication
        // step.
        if (model.Cases.Count != 2 || model.SelectedCase?.Baseline.Kind != TestStepKind.SwaggerAuthentication) throw new InvalidOperationException(".jsee package did not open its setup flow.");
        model.BaseUrl = "https://gateway.example.test";
        // A relative case URL is resolved against BaseUrl, so saving and reloading the library
        // should produce the base joined with /custom/swagger/.
        model.Cases[0].Url = "/custom/swagger/";
        await model.SaveLibrary.RunAsync();
        model.SelectedLibrary = model.Library.First();
        // A deliberately stale value that the load must overwrite rather than keep.
        model.SwaggerUrl = "https://stale.example.test/swagger/";
        await model.LoadLibrary.RunAsync();
        if (model.SwaggerUrl != "https://gateway.example.test/custom/swagger/") throw new InvalidOperationException("Shared package loading kept the previous Swagger URL.");
        // SwaggerUrl is derived from BaseUrl at the time of reading, so changing the environment
        // alone updates it.
        model.BaseUrl = "https://second.example.test";
        if (model.SwaggerUrl != "https://second.example.test/custom/swagger/") throw new InvalidOperationException("Swagger URL did not follow the environment.");
        // An absolute case URL must survive save and load as is, ignoring BaseUrl.
        model.Cases[0].Url = "https://login.example.test/swagger/";
        await model.SaveLibrary.RunAsync();
        model.SelectedLibrary = model.Library.First();
        model.SwaggerUrl = "https://stale.example.test/swagger/";
        await model.LoadLibrary.RunAsync();
        if (model.SwaggerUrl != "https://login.example.test/swagger/") throw new InvalidOperationException("Absolute Swagger URL was not preserved.");
        // Reopening the template resets the cases after the library round trips changed them.
        model.OpenPackageFile(openPath);
        // The association command for an executable path containing spaces must quote the %1
        // argument.
        if (!PackageAssociation.Command(@"C:\Program Files\E2E Tester.exe").Contains("\"%1\"")) throw new InvalidOperationException("Association argument must be quoted.");
        // A secret on the selected identity lets the authentication-only step pass without a
        // browser sign-in.
        model.SelectedIdentity.Secret = "local-ui-test-token";
        await model.Send.RunAsync();
        // An authentication-only step must record PASS and have no HTTP response attached.
        if (model.SelectedAttempt?.Verdict != Verdict.Pass || model.SelectedAttempt.Response is not null) throw new InvalidOperationException("Authentication-only UI sent HTTP or did not record success.");
        // MarkAttemptFailed opens a dialog, so this callback is queued before the command runs and
        // fires once the dialog is idle; it fills in the assessment, records it and closes the
        // dialog, which the check after Execute relies on.
        window.Dispatcher.BeginInvoke(new Action(async () => {
            var dialog = System.Windows.Application.Current.Windows.OfType<ManualAssessmentWindow>().Single();
            var editor = (AssessmentEditor)dialog.DataContext;
            if (editor.Verdict != Verdict.Fail) throw new InvalidOperationException("Mark as failed must preselect FAIL.");
            editor.Reviewer = "UI tester";
            editor.Reason = "Data does not match the expected result.";
            await editor.Record.RunAsync();
            dialog.Close();
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        model.MarkAttemptFailed.Execute(null);
        // The automated verdict stays PASS while the manual FAIL is surfaced through
        // HasFailureVerdict and the case status.
        if (model.SelectedAttempt.Verdict != Verdict.Pass || !model.HasFailureVerdict || !model.SelectedCase.Status.Contains("MANUAL: FAIL")) throw new InvalidOperationException("Manual FAIL must be visible beside automated PASS.");
        Save(window, path + ".manual-fail.png");
        // A manual PASS recorded through a fresh editor must replace the earlier manual FAIL as
        // the effective result.
        AssessmentEditor passEditor = model.CreateAssessmentEditor();
        passEditor.Reviewer = "UI tester";
        passEditor.Reason = "Confirmed the result manually.";
        passEditor.Verdict = Verdict.Pass;
        await passEditor.Record.RunAsync();
        if (model.HasFailureVerdict || !model.SelectedCase.Status.StartsWith("PASS") || !model.VerdictText.StartsWith("RESULT: PASS")) throw new InvalidOperationException("Manual PASS did not refresh the effective UI result.");
        // The flag is set inside the queued dialog callback, so it reads true only if the report
        // window appeared with three tabs and a read-only first tab.
        bool inspected = false;
        window.Dispatcher.BeginInvoke(() => { var dialog = System.Windows.Application.Current.Windows.OfType<TextDocumentWindow>().Single(); var tabs=((System.Windows.Controls.DockPanel)dialog.Content).Children.OfType<System.Windows.Controls.TabControl>().Single(); if(tabs.Items.Count==3 && ((System.Windows.Controls.TextBox)((System.Windows.Controls.TabItem)tabs.Items[0]).Content).IsReadOnly) inspected=true;Save(dialog,path+".report.png"); dialog.Close(); }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        model.ViewReport.Execute(null);
        if (!inspected) throw new InvalidOperationException("Readable/JSON report modal missing.");
        // The help window gets its two tabs from the embedded prompt and template text.
        TextDocumentWindow help = new("AI test generator", ("Prompt", AgentResources.Prompt), ("Template", AgentResources.Template)) { Owner = window };
        help.Show();
        await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        Save(help, path + ".help.png");
        help.Close();
        // The endpoints window is created from the current base URL and only captured for a
        // screenshot.
        OpenApiWindow endpoints = new(model.BaseUrl) { Owner = window };
        endpoints.Show();
        await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        Save(endpoints, path + ".openapi.png");
        endpoints.Close();
        // The title must include the version label of the running build.
        if (!window.Title.Contains(AppInfo.VersionLabel)) throw new InvalidOperationException("Window title lacks the running version.");
        AboutWindow about = new() { Owner = window };
        about.Show();
        await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // Both the license notice and the details text must contain the expected credit strings.
        if (!AppInfo.ReadNotice("LICENSE").Contains("briritec") || !AppInfo.Details.Contains("https://briritec.org")) throw new InvalidOperationException("About credits or license missing.");
        Save(about, path + ".about.png");
        ((System.Windows.Controls.TabControl)((System.Windows.Controls.DockPanel)about.Content).Children.OfType<System.Windows.Controls.TabControl>().Single()).SelectedIndex = 2;
        await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        Save(about, path + ".notices.png");
        about.Close();
        // The sessions folder is shared by three models with different workspaces, so anything
        // seen later must come from the remembered-session store, not a workspace.
        string remembered = Path.Combine(Path.GetTempPath(), "remembered-session-test-" + Guid.NewGuid().ToString("N"));
        string profileKey;
        using (var first = new MainViewModel(Path.Combine(remembered, "workspace-a"), remembered)) {
            first.LoadNewSuite();
            first.NewIdentity.Execute(null);
            first.SelectedIdentity.Secret = "remembered-canary-663";
            // The browser profile key is captured so later instances can prove the mapping
            // survived restart and rename.
            profileKey = first.SelectedIdentity.BrowserProfileKey;
            await first.Send.RunAsync();
            // Renaming after Send checks that the remembered entry follows the new alias.
            await first.ChangeIdentityAsync(first.SelectedIdentity, "returning-user");
        }
        using (var second = new MainViewModel(Path.Combine(remembered, "workspace-b"), remembered)) {
            second.LoadNewSuite();
            // Selecting by alias in a new workspace must restore both the secret and the browser
            // profile key.
            second.SelectedIdentity = second.Identities.Single(i => i.Alias == "returning-user");
            if (second.SelectedIdentity?.Alias != "returning-user" || second.SelectedIdentity.Secret != "remembered-canary-663" || second.SelectedIdentity.BrowserProfileKey != profileKey) throw new InvalidOperationException("Session or browser profile did not survive workspace restart and rename.");
            // The remembered token is scoped to a server origin: switching to an unrelated origin
            // must blank it, and switching back must restore it.
            second.BaseUrl = "https://unrelated.example";
            if (second.SelectedIdentity.Secret.Length != 0) throw new InvalidOperationException("Remembered token crossed server origins.");
            second.BaseUrl = "https://api.example.test";
            if (second.SelectedIdentity.Secret != "remembered-canary-663") throw new InvalidOperationException("Returning to the server did not restore its token.");
            // With the last argument true the token is cleared while the identity and its profile
            // mapping stay, as the next block checks.
            await second.ChangeIdentityAsync(second.SelectedIdentity, null, null, true);
        }
        using (var cleared = new MainViewModel(Path.Combine(remembered, "workspace-c"), remembered)) {
            cleared.LoadNewSuite();
            var item = cleared.Identities.Single(i => i.Alias == "returning-user");
            // After the clear, the secret must stay empty while the browser profile key is kept.
            if (item.Secret.Length != 0 || item.BrowserProfileKey != profileKey) throw new InvalidOperationException("Clearing token lost browser mapping or restored credentials.");
            // With the last argument false the identity is deleted, after which the remembered
            // store must hold no entries.
            await cleared.ChangeIdentityAsync(item, null, null, false);
        }
        if (new RememberedSessions(remembered).Read().Count != 0) throw new InvalidOperationException("Deleted identity remained remembered.");
        // Single-argument construction exercises the saved-environment path rather than the
        // remembered-session folder.
        using (MainViewModel savedModel = new(Path.Combine(Path.GetTempPath(), "identity-profile-test-" + Guid.NewGuid().ToString("N")))) {
            var saved = savedModel.CreateIdentity("saved-user");
            saved.Secret = "synthetic-saved-token";
            savedModel.SelectedIdentity = saved;
            // Saving before the rename means the reload must pick up the renamed entry with its
            // secret and drop the old alias.
            await savedModel.SaveEnvironment.RunAsync();
            await savedModel.ChangeIdentityAsync(saved, "saved-renamed");
            await savedModel.LoadEnvironment.RunAsync();
            var renamed = savedModel.Identities.Single(i => i.Alias == "saved-renamed");
            if (renamed.Secret != "synthetic-saved-token" || savedModel.Identities.Any(i => i.Alias == "saved-user")) throw new InvalidOperationException("Saved environment rename failed.");
            // Clearing and reloading must leave the saved token empty rather than bring it back
            // from the saved environment.
            await savedModel.ChangeIdentityAsync(renamed, null, null, true);
            await savedModel.LoadEnvironment.RunAsync();
            renamed = savedModel.Identities.Single(i => i.Alias == "saved-renamed");
            if (renamed.Secret.Length != 0) throw new InvalidOperationException("Saved token was not cleared.");
            // Each of these must throw InvalidOperationException: a change with nothing to change,
            // renaming the first identity, and creating an alias that differs from an existing one
            // only in letter case.
            await MustReject(() => savedModel.ChangeIdentityAsync(renamed));
            await MustReject(() => savedModel.ChangeIdentityAsync(savedModel.Identities[0], "forbidden"));
            await MustReject(() => Task.FromResult(savedModel.CreateIdentity("SAVED-RENAMED")));
            // Deleting with a replacement must also remove the identity from the saved
            // environment, so a reload cannot resurrect it.
            await savedModel.ChangeIdentityAsync(renamed, null, savedModel.Identities[0], false);
            await savedModel.LoadEnvironment.RunAsync();
            if (savedModel.Identities.Any(i => i.Alias == "saved-renamed")) throw new InvalidOperationException("Saved environment resurrected a deleted identity.");
        }
        IdentityEditor identity = model.SelectedIdentity;
        string originalAlias = identity.Alias;
        // Rename must rewrite case references to the new alias but leave the recorded attempt
        // under the alias it was sent with.
        await model.ChangeIdentityAsync(identity, "renamed-user");
        if (model.Cases.Any(c => c.IdentityRef == originalAlias) || model.SelectedAttempt.IdentityAlias != originalAlias) throw new InvalidOperationException("Rename lost references or changed history.");
        var replacement = model.CreateIdentity("replacement-user");
        replacement.Secret = "local-replacement-token";
        // Deleting with a replacement must drop the identity, blank its secret and move case
        // references off the deleted alias.
        await model.ChangeIdentityAsync(identity, null, replacement);
        if (model.Identities.Contains(identity) || identity.Secret.Length != 0 || model.Cases.Any(c => c.IdentityRef == "renamed-user")) throw new InvalidOperationException("Delete did not clear identity and update references.");
        // The next send must run as the replacement identity and pass.
        await model.Send.RunAsync();
        if (model.SelectedAttempt?.IdentityAlias != "replacement-user" || model.SelectedAttempt.Verdict != Verdict.Pass) throw new InvalidOperationException("Replacement identity cannot complete sign-in.");
        // Restoring the draft must not bring back either the original or the renamed alias.
        await model.RestoreDraft.RunAsync();
        if (model.Identities.Any(i => i.Alias == originalAlias || i.Alias == "renamed-user")) throw new InvalidOperationException("Recovery resurrected a deleted identity.");
        IdentityManagerWindow identities = new(model) { Owner = window };
        identities.Show();
        await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        Save(identities, path + ".identities.png");
        identities.Close();
        ((System.Windows.Controls.TabControl)window.RequestTabs).SelectedIndex = 3;
        // Queued before AgentHelp runs; the dialog must show eight tabs, and the embedded template
        // must declare schema version 1.6, or the callback throws.
        window.Dispatcher.BeginInvoke(() => { var dialog=System.Windows.Application.Current.Windows.OfType<TextDocumentWindow>().Single(); if (((System.Windows.Controls.DockPanel)dialog.Content).Children.OfType<System.Windows.Controls.TabControl>().Single().Items.Count != 8 || PackageJson.Read<TestPackage>(AgentResources.Template).SchemaVersion != "1.6") throw new InvalidOperationException("AI assistant resources missing."); Save(dialog,path+".agent.png"); dialog.Close(); },System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        model.AgentHelp.Execute(null);
        string kit = Path.Combine(Path.GetTempPath(), "agent-kit-smoke-" + Guid.NewGuid().ToString("N"));
        // The export must produce the skill file, several schema versions, the setup reference and
        // the sample package under one folder.
        AgentResources.ExportKit(kit);
        if (!File.Exists(Path.Combine(kit, "e2e-tester-author", "references", "test-package.v1.8.schema.json")) || !File.Exists(Path.Combine(kit, "e2e-tester-author", "references", "tester-setup.md")) || !File.Exists(Path.Combine(kit, "e2e-tester-author", "references", "test-package.v1.5.schema.json")) || !File.Exists(Path.Combine(kit, "e2e-tester-author", "assets", "prepared-permissions.jsee")) || !File.Exists(Path.Combine(kit, "e2e-tester-author", "SKILL.md")) || !File.Exists(Path.Combine(kit, "e2e-tester-author", "references", "test-package.v1.4.schema.json"))) throw new InvalidOperationException("Exported skill incomplete.");
        // Single() asserts that exactly one button in the window carries a context menu; that
        // button is treated as the tools button.
        Button tools = Descendants(window).OfType<Button>().Single(b => b.ContextMenu is not null);
        // Raising Click directly stands in for a mouse click; the menu must be open afterwards.
        tools.RaiseEvent(new System.Windows.RoutedEventArgs(Button.ClickEvent));
        await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // The menu's DataContext must be the model so its items bind to the model's commands.
        if (!tools.ContextMenu.IsOpen || tools.ContextMenu.DataContext != model) throw new InvalidOperationException("Tools menu not connected.");
        Save(tools.ContextMenu, path + ".menu.png");
        // The menu is closed so it does not stay open over the window.
        tools.ContextMenu.IsOpen = false;
    }
    /// <summary>
    /// Depth-first, pre-order walk of the visual tree that yields each child before its own
    /// descendants; only realized visuals are reached, so it needs a rendered window.
    /// </summary>
    static IEnumerable<System.Windows.DependencyObject> Descendants(System.Windows.DependencyObject parent)
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++) {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i); yield return child;
            foreach (var nested in Descendants(child)) yield return nested;
        }
    }
    /// <summary>
    /// Saves a finished run, restores it into a separate model and window, then checks which of
    /// Finish run and Next case gets the accent background and that Next scrolls the list.
    /// </summary>
    static async Task CheckNavigationAsync(MainWindow owner, string path)
    {
        string workspace = Path.Combine(Path.GetTempPath(), "navigation-smoke-" + Guid.NewGuid().ToString("N"));
        TestPackage package = SuiteDefaults.Create("New API test suite", "https://api.example.test");
        // Every attempt is completed; the first case fails and the rest are inconclusive, so all
        // cases count as tested.
        TestRun finished = new() { Package = package, BaseUrl = package.BaseUrl, Attempts = package.Cases.Select((c, i) => new Attempt { CaseId = c.Id, CaseTitle = c.Title, State = AttemptState.Completed, Verdict = i == 0 ? Verdict.Fail : Verdict.Inconclusive, FinishedAt = DateTimeOffset.UtcNow }).ToList() };
        // The store is disposed before the model opens the same workspace.
        using (SqliteRunStore store = new(workspace)) await store.SaveAsync(finished);
        using MainViewModel model = new(workspace); MainWindow view = new(model, false, true) { Owner = owner }; view.Show();
        try {
            await model.RestoreRunAsync(finished.Id);
            await view.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // Primary status is detected by reference equality with the application's Accent brush
            // resource.
            object accent = System.Windows.Application.Current.Resources["Accent"];
            if (!model.AllCasesCompleted || !ReferenceEquals(view.FinishRunButton.Background, accent) || ReferenceEquals(view.NextCaseButton.Background, accent)) throw new InvalidOperationException("Completed cases did not promote Finish run.");
            Save(view, path + ".finish-primary.png");
            // Adding an untested variation must demote Finish run without promoting Next case.
            await model.AddVariation.RunAsync();
            await view.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            if (model.AllCasesCompleted || ReferenceEquals(view.FinishRunButton.Background, accent) || ReferenceEquals(view.NextCaseButton.Background, accent)) throw new InvalidOperationException("An untested variation did not demote Finish run and leave Send as the only primary action.");
            model.SelectedCase = model.Cases[0];
            await view.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // Selecting an already-tested case must make Next case the primary action instead.
            if (!model.NextIsPrimary || !ReferenceEquals(view.NextCaseButton.Background, accent) || ReferenceEquals(view.FinishRunButton.Background, accent)) throw new InvalidOperationException("A tested case did not promote Next case.");
            Save(view, path + ".next-primary.png");
            // Thirty extra cases make the list taller than its viewport; starting at the
            // second-to-last item, Next moves to the last item.
            for (int i = 0; i < 30; i++) model.Cases.Add(new CaseEditor(new TestCase { Title = "Scroll test " + i }));
            model.SelectedCase = model.Cases[^2];
            await view.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            model.Next.Execute(null);
            await view.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            // The selected item's container is mapped into list coordinates; its top must not be
            // above zero and its bottom must fit within the list height, with one pixel of
            // tolerance for rounding.
            var item = (ListBoxItem)view.CaseList.ItemContainerGenerator.ContainerFromItem(model.SelectedCase);
            var point = item.TransformToAncestor(view.CaseList).Transform(new System.Windows.Point());
            if (point.Y < 0 || point.Y + item.ActualHeight > view.CaseList.ActualHeight + 1) throw new InvalidOperationException("Next case did not scroll the selected item into view.");
        } finally { view.DataContext = null; view.Close(); }
    }
    /// <summary>
    /// Walks a fresh suite through readiness: blocked on Swagger sign-in, ready once a token is
    /// stored, then the later case points back to the unfinished sign-in step until it passes.
    /// </summary>
    static async Task CheckReadinessAsync()
    {
        string directory = Path.Combine(Path.GetTempPath(), "E2E-readiness-smoke", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string packagePath = Path.Combine(directory, "suite.jsee");
        File.WriteAllText(packagePath, PackageJson.Write(SuiteDefaults.Create("New API test suite", "https://api.example.test")));
        using MainViewModel model = new(Path.Combine(directory, "workspace"), Path.Combine(directory, "Sessions"));
        model.OpenPackageFile(packagePath);
        // A fresh suite must report Blocked, offer OpenSwagger as the readiness action and mention
        // sign-in.
        if (model.ReadinessState != "Blocked" || model.ReadinessAction != model.OpenSwagger || !model.ReadinessText.Contains("sign-in", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("A fresh suite must ask for Swagger sign-in first: " + model.ReadinessText);
        if (model.AuthAction != model.OpenSwagger || !model.AuthActionIsPrimary) throw new InvalidOperationException("Auth must offer Swagger sign-in as its primary action.");
        model.SelectedIdentity.Kind = AuthKind.Bearer;
        model.SelectedIdentity.Secret = "smoke-token";
        // Storing a bearer token alone must turn the sign-in step Ready and demote the auth
        // action.
        if (model.ReadinessState != "Ready") throw new InvalidOperationException("A stored token must make the sign-in step ready: " + model.ReadinessText);
        if (model.AuthActionIsPrimary) throw new InvalidOperationException("Auth must demote its action once a token is stored.");
        // Moving to the next case must make readiness point to SelectBlockingCase, since sign-in
        // has not passed yet.
        model.Next.Execute(null);
        if (model.ReadinessAction != model.SelectBlockingCase) throw new InvalidOperationException("The validation case must point back to the unfinished sign-in step: " + model.ReadinessText);
        model.SelectBlockingCase.Execute(null);
        if (model.SelectedCase != model.Cases[0]) throw new InvalidOperationException("Go to that case did not select the sign-in step.");
        // Only after the sign-in step is sent and passes may the next case report Ready.
        await model.Send.RunAsync();
        model.Next.Execute(null);
        if (model.ReadinessState != "Ready") throw new InvalidOperationException("After the sign-in step passes, the validation case must be ready: " + model.ReadinessText);
    }
    /// <summary>
    /// Three window instances with separate workspaces share one preferences file: the first
    /// changes expander and reviewer state, the second must restore it, and the third, after the
    /// file is corrupted, must fall back to defaults.
    /// </summary>
    static async Task CheckUiPreferencesAsync(MainWindow owner)
    {
        string root = Path.Combine(Path.GetTempPath(), "E2E-ui-prefs-smoke", Guid.NewGuid().ToString("N"));
        string prefsPath = Path.Combine(root, "ui.json");
        // Each instance is shown, allowed to settle, checked, then closed in finally; the file
        // check after the first instance relies on the preferences having been written by then.
        async Task Instance(string workspace, Action<MainWindow, MainViewModel> check) {
            using MainViewModel model = new(Path.Combine(root, workspace));
            MainWindow view = new(model, false, true, null, prefsPath) { Owner = owner };
            view.Show();
            try {
                await view.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                check(view, model);
            } finally { view.Close(); }
        }
        await Instance("first", (view, model) => {
            // Defaults are collapsed Edit package and history, expanded instructions and an empty
            // last reviewer.
            if (view.EditPackage.IsExpanded || view.AttemptHistory.IsExpanded || !view.InstructionsExpander.IsExpanded || model.LastReviewer.Length != 0)
                throw new InvalidOperationException("Default view state must keep Edit package and history collapsed and open instructions for a case that has them.");
            view.AttemptHistory.IsExpanded = true;
            view.InstructionsExpander.IsExpanded = false;
            view.EditPackage.IsExpanded = true;
            model.LastReviewer = "Smoke reviewer";
        });
        if (!File.Exists(prefsPath)) throw new InvalidOperationException("View preferences were not saved.");
        await Instance("second", (view, model) => {
            if (!view.EditPackage.IsExpanded || !view.AttemptHistory.IsExpanded || view.InstructionsExpander.IsExpanded || model.LastReviewer != "Smoke reviewer")
                throw new InvalidOperationException("View preferences did not restore after reopening.");
            // Switching to the second case must keep the instructions collapsed, so the preference
            // applies across cases.
            model.SelectedCase = model.Cases[1];
            if (view.InstructionsExpander.IsExpanded) throw new InvalidOperationException("A collapsed-instructions preference must apply to the next case too.");
        });
        // Writes invalid JSON so the next instance has to handle a file that cannot be parsed.
        File.WriteAllText(prefsPath, "{not json");
        await Instance("third", (view, model) => {
            if (view.EditPackage.IsExpanded || view.AttemptHistory.IsExpanded || !view.InstructionsExpander.IsExpanded || model.LastReviewer.Length != 0)
                throw new InvalidOperationException("Corrupt view preferences must fall back to defaults.");
        });
    }
    /// <summary>
    /// Forces a layout pass, renders the element at its actual size (truncated to whole pixels) at
    /// 96 DPI into a PNG, and creates or overwrites the file at path.
    /// </summary>
    static void Save(System.Windows.FrameworkElement window, string path)
    { window.UpdateLayout(); var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)window.ActualWidth,(int)window.ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32); bitmap.Render(window); var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap)); using var stream=File.Create(path);encoder.Save(stream); }
    /// <summary>
    /// Only InvalidOperationException counts as a rejection; other exceptions propagate, and normal
    /// completion throws.
    /// </summary>
    static async Task MustReject(Func<Task> action) { try { await action(); } catch (InvalidOperationException) { return; } throw new InvalidOperationException("Invalid identity operation was accepted."); }
}
