/*
 * Starts the desktop app either as a normal interactive session or as an automated smoke run,
 * chosen by a --smoke=<png path> argument. Main lets Velopack run first and can exit early after
 * registering the file association. Otherwise it starts WPF, and OnStartup picks a workspace
 * folder, builds a MainViewModel over it and opens MainWindow. In smoke mode the workspace is a
 * fresh temp folder and binding warnings are logged beside the screenshot path. Once the window
 * loads, exercise flags drive the model, check results, write reports and PNG captures, then exit
 * with code 0 or 1. A startup failure writes an error file in smoke mode or shows a message box
 * otherwise, then shuts down with code 1.
 */
using System;
using System.Diagnostics;
using E2ETester.Core;
using E2ETester.Application;
using E2ETester.Infrastructure;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Text.Json;
using Velopack;

namespace E2ETester.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// WPF requires the UI thread to be a single-threaded apartment, so the entry point is marked
    /// STAThread.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must own process startup before WPF creates windows.
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        // The registration-only launch returns before any App is created, so no window opens and
        // the message from Register is discarded.
        if (args.Contains("--register-file-association")) { PackageAssociation.Register(); return; }
        // InitializeComponent loads the App.xaml resources before Run starts the dispatcher loop,
        // and Run raises Startup, which reaches OnStartup below.
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // The base call runs first, before any arguments are inspected or windows are built.
        base.OnStartup(e);
        // Everything below sits inside one try so any startup failure reaches the single catch at
        // the end and ends the process with code 1.
        try
        {
            // The presence of this one argument switches every later branch between smoke and
            // interactive behaviour. "--smoke=" is 8 characters, so the later [8..] slices give
            // the path: "--smoke=out/shot.png" yields "out/shot.png".
            var smokeArg = e.Args.FirstOrDefault(a => a.StartsWith("--smoke="));
            // The theme manager is told whether this is an interactive run, because smokeArg is
            // null only then.
            ThemeManager.Initialize(smokeArg is null);
            // --dark applies the dark theme with persist set to false, so a command-line flag does
            // not overwrite the stored preference.
            if (e.Args.Contains("--dark")) ThemeManager.Apply(true, persist: false);
            // Interactive runs default to LocalApplicationData\E2ETester\Workspaces\default. Smoke
            // runs get a new temp folder named by a GUID in "N" format (32 hex digits, no dashes),
            // so each smoke run starts with an empty store.
            string workspace = smokeArg is null
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "E2ETester", "Workspaces", "default")
                : Path.Combine(Path.GetTempPath(), "E2ETester-smoke", Guid.NewGuid().ToString("N"));
            // The listener stays null outside smoke mode, and the success path at the end of the
            // Loaded handler dereferences it with ! because that handler exists only in smoke
            // mode.
            TextWriterTraceListener? bindingErrors = null;
            if (smokeArg is not null)
            {
                // The path is resolved against the current directory, so a relative smoke path
                // lands beside wherever the process was started.
                var smokePath = Path.GetFullPath(smokeArg[8..]);
                // The parent folder is created here because the binding log and all later outputs
                // are named from this same path.
                Directory.CreateDirectory(Path.GetDirectoryName(smokePath)!);
                // The log is the screenshot path plus ".bindings.log", for example
                // shot.png.bindings.log.
                bindingErrors = new TextWriterTraceListener(smokePath + ".bindings.log");
                PresentationTraceSources.DataBindingSource.Listeners.Add(bindingErrors);
                // Warning level captures binding warnings and errors but not informational traces.
                PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Warning;
            }

            // Seed one finished and one unfinished run for the history exercise before the main window opens.
            if (smokeArg is not null && e.Args.Contains("--history-exercise"))
            {
                // The using declaration disposes the store when this block ends, before
                // MainViewModel later opens the same workspace.
                using var seeded = new SqliteRunStore(workspace);
                // OnStartup is synchronous, so each save is waited on with
                // GetAwaiter().GetResult(). This run is dated one day back and lasts five minutes,
                // so it counts as finished.
                seeded.SaveAsync(new TestRun
                {
                    Id = "finished-history-demo",
                    Package = MainViewModel.Demo(),
                    BaseUrl = "http://localhost:5188",
                    StartedAt = DateTimeOffset.UtcNow.AddDays(-1),
                    FinishedAt = DateTimeOffset.UtcNow.AddDays(-1).AddMinutes(5)
                }).GetAwaiter().GetResult();
                // Without FinishedAt this run stays open. The history exercise later expects it to
                // sort first and to be resumable.
                seeded.SaveAsync(new TestRun
                {
                    Id = "unfinished-history-demo",
                    Package = MainViewModel.DatabaseDemoPackage(),
                    BaseUrl = "http://localhost:5188"
                }).GetAwaiter().GetResult();
            }

            // A --workspace= override applies only to interactive runs, so smoke runs always keep
            // their temp folder.
            if (smokeArg is null)
            {
                var workspaceArg = e.Args.FirstOrDefault(a => a.StartsWith("--workspace="));
                // "--workspace=" is 12 characters, so [12..] leaves only the folder path, which is
                // then made absolute.
                if (workspaceArg is not null) workspace = Path.GetFullPath(workspaceArg[12..]);
            }
            // The package file is the first argument that is not a -- flag and has a .jsee
            // extension compared case-insensitively, so "C:\pkg\Suite.JSEE" matches.
            var openedFile = e.Args.FirstOrDefault(a =>
                !a.StartsWith("--") && Path.GetExtension(a).Equals(".jsee", StringComparison.OrdinalIgnoreCase));
            // In smoke mode a package file is still opened at the OpenPackageFile call further
            // down, but the temp workspace is kept.
            if (openedFile is not null && smokeArg is null)
            {
                // A file is an entry point, not a workspace identity. Give each imported package an
                // isolated store so its saved draft and run history cannot bleed into another package.
                openedFile = Path.GetFullPath(openedFile);
                // Upper-casing before hashing makes different spellings of the same absolute path
                // map to one folder. SHA-256 gives 64 hex characters and only the first 20 are
                // kept as the folder name.
                var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(openedFile.ToUpperInvariant())))[..20];
                // This replaces any --workspace= choice made earlier, because a package file
                // decides the store for interactive runs.
                workspace = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "E2ETester", "Workspaces", "packages", digest);
            }
            // Smoke runs pass a null session directory, so remembered sessions from the user's
            // profile are not given to the model.
            var model = new MainViewModel(workspace, sessionDirectory: smokeArg is null ? RememberedSessions.DefaultDirectory : null);
            // Only interactive runs start from a new suite; smoke runs use the model as its
            // constructor left it.
            if (smokeArg is null) model.LoadNewSuite();
            // Only access, security and I/O failures are turned into a soft message. Any other
            // exception from Register still reaches the outer catch and stops startup.
            if (smokeArg is null)
            {
                // Registration is attempted on every interactive start, and its returned text
                // becomes the first status message.
                try { model.Message = PackageAssociation.Register(); }
                catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
                { model.Message = "File association could not be registered. You can still open packages from the app."; }
            }
            // The file is opened after LoadNewSuite, so its package replaces the new suite rather
            // than being overwritten by it.
            if (openedFile is not null) model.OpenPackageFile(openedFile);
            // --gateway-exercise also loads the gateway auth check, which the gateway block in the
            // Loaded handler then sends.
            if (e.Args.Contains("--auth-check") || e.Args.Contains("--gateway-exercise")) model.LoadGatewayAuthCheck();
            var showBeginner = smokeArg is null;
            // The third argument is true only when neither --auth-check nor a package file was
            // given. The two JSON paths are supplied only in smoke mode and point inside the temp
            // workspace.
            var window = new MainWindow(model, showBeginner, !e.Args.Contains("--auth-check") && openedFile is null,
                smokeArg is null ? null : Path.Combine(workspace, "shortcuts.json"),
                smokeArg is null ? null : Path.Combine(workspace, "ui.json"));
            // Assigning MainWindow makes this window the application's main window.
            MainWindow = window;
            if (smokeArg is not null)
            {
                // This recomputes the same absolute path used for the binding log; every output
                // below is named from it.
                var path = Path.GetFullPath(smokeArg[8..]);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                window.ShowInTaskbar = false; // Offscreen CI windows must not replace the user's taskbar preview.
                // The exercises wait for Loaded so the window's visual tree exists before it is
                // driven and rendered. The handler is an async lambda, so its own try/catch must
                // record any failure, because the outer catch is long gone by then.
                window.Loaded += async (_, _) =>
                {
                    try
                    {
                        // "--assert-version=" is 17 characters. ToString(3) gives
                        // major.minor.build, so version 1.4.2 must match "--assert-version=1.4.2"
                        // exactly, and a mismatch throws.
                        var expectedVersion = e.Args.FirstOrDefault(a => a.StartsWith("--assert-version="));
                        if (expectedVersion is not null)
                        {
                            var actual = typeof(App).Assembly.GetName().Version!.ToString(3);
                            if (actual != expectedVersion[17..]) throw new InvalidOperationException($"Wrong restarted version: {actual}");
                            await File.WriteAllTextAsync(path + ".version.txt", actual);
                        }
                        // Each flag below is independent, but they run in this fixed order on the
                        // same window and model, so a later exercise sees the state an earlier one
                        // left.
                        if (e.Args.Any(a => a.StartsWith("--update-exercise="))) await UpdateSmoke.RunAsync(e.Args, path);
                        if (e.Args.Any(a => a.StartsWith("--browser-persistence="))) await BrowserPersistenceSmoke.RunAsync(window, e.Args);
                        if (e.Args.Contains("--features-exercise")) await FeatureSmoke.RunAsync(window, model, path);
                        if (e.Args.Contains("--usability-exercise")) await UsabilitySmoke.RunAsync(window, model);
                        if (e.Args.Contains("--exit-exercise")) await ExitSmoke.RunAsync(window, path);
                        if (e.Args.Contains("--swagger-exercise")) await SwaggerSmoke.RunAsync(window, path);
                        if (e.Args.Contains("--gateway-exercise"))
                        {
                            // The gateway baseline passes only if the response is 401 and the
                            // request details include both a curl command and the /whoami path.
                            await model.Send.RunAsync();
                            if (model.SelectedAttempt?.Response?.StatusCode != 401 || !model.RequestDetails.Contains("curl") || !model.RequestDetails.Contains("/whoami"))
                                throw new InvalidOperationException($"Gateway baseline failed: {model.Message}");
                            await File.WriteAllTextAsync(path + ".report.json", model.ReportJson());
                            // Selecting evidence tab 1 decides what the final screenshot shows.
                            window.EvidenceTabs.SelectedIndex = 1;
                        }
                        if (e.Args.Contains("--workspace-exercise"))
                        {
                            // A new identity gets a secret and is saved into a named environment.
                            model.NewIdentity.Execute(null);
                            model.SelectedIdentity.Secret = "workspace-canary-228";
                            model.EnvironmentName = "Local smoke";
                            await model.SaveEnvironment.RunAsync();
                            // The secret is cleared before loading, so finding the value again
                            // proves it came back from the saved environment.
                            model.SelectedIdentity.Secret = "";
                            await model.LoadEnvironment.RunAsync();
                            if (!model.Identities.Any(i => i.Secret == "workspace-canary-228")) throw new InvalidOperationException($"Protected environment did not restore: {model.Message}");
                            // The environment is forgotten after the proof, before the draft
                            // checks begin.
                            await model.ForgetEnvironment.RunAsync();
                            // The selected case becomes a two-part multipart body, one text part
                            // and one binary part, to test that extended body settings survive
                            // draft recovery.
                            model.SelectedCase!.BodyKind = RequestBodyKind.Multipart;
                            model.SelectedCase.SendBody = true;
                            model.SelectedCase.Parts.Add(new BodyPart { Name = "description", Value = "Upload fixture", Required = true });
                            model.SelectedCase.Parts.Add(new BodyPart { Name = "file", FileName = "sample.bin", Binary = true, Value = "AP+A" });
                            // An unsaved SQL draft is added so the same save and restore also
                            // covers the database editor.
                            model.Database.Draft.Sql = "SELECT 'unsaved query draft'";
                            await model.SaveDraftAsync();
                            await model.RestoreDraft.RunAsync();
                            // Recovery passes only if both parts, the multipart kind and the SQL
                            // text all come back.
                            if (model.SelectedCase?.Parts.Count != 2 || model.SelectedCase.BodyKind != RequestBodyKind.Multipart || !model.Database.Draft.Sql.Contains("unsaved query draft"))
                                throw new InvalidOperationException("Extended draft recovery failed.");
                            await model.SaveLibrary.RunAsync();
                            // Because the smoke workspace starts empty, exactly one library entry
                            // must exist after saving.
                            if (model.Library.Count != 1) throw new InvalidOperationException($"Library save failed: {model.Message}");
                            var workspaceWindow = new WorkspaceWindow { DataContext = model, Owner = window, ShowInTaskbar = false };
                            workspaceWindow.Show();
                            // Awaiting an empty callback at ApplicationIdle lets pending layout
                            // and render work finish before capture, and UpdateLayout forces any
                            // that remains.
                            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                            workspaceWindow.UpdateLayout();
                            // The capture is taken at 96 DPI, sized to the window's ActualWidth
                            // and ActualHeight in Pbgra32, so one device-independent unit becomes
                            // one pixel.
                            var workspaceBitmap = new RenderTargetBitmap((int)workspaceWindow.ActualWidth, (int)workspaceWindow.ActualHeight,
                                96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                            workspaceBitmap.Render(workspaceWindow);
                            var workspaceEncoder = new PngBitmapEncoder();
                            workspaceEncoder.Frames.Add(BitmapFrame.Create(workspaceBitmap));
                            // Each capture is named from the smoke path plus a suffix, here
                            // ".workspace.png", and the stream is closed before the window is.
                            using (var workspaceStream = File.Create(path + ".workspace.png")) workspaceEncoder.Save(workspaceStream);
                            workspaceWindow.Close();
                            // Request tab 2 is left selected for the final screenshot.
                            window.RequestTabs.SelectedIndex = 2;
                        }
                        if (e.Args.Contains("--assessment-exercise"))
                        {
                            await model.Send.RunAsync();
                            // The property pattern also fails when no attempt is selected, so the
                            // check needs an attempt that exists and passed.
                            if (model.SelectedAttempt is not { Verdict: Verdict.Pass }) throw new InvalidOperationException("Assessment smoke needs a completed passing attempt.");
                            var editor = model.CreateAssessmentEditor();
                            editor.Reviewer = "Local reviewer";
                            editor.Verdict = Verdict.Fail;
                            editor.Reason = "HTTP succeeded, but the business requirement needs investigation.";
                            await editor.Record.RunAsync();
                            // A manual Fail must be added beside the automatic result: one manual
                            // assessment, the automatic verdict still Pass, and "MANUAL: FAIL"
                            // shown in the verdict text.
                            if (model.SelectedAttempt.ManualAssessments.Count != 1 || model.SelectedAttempt.Verdict != Verdict.Pass || !model.VerdictText.Contains("MANUAL: FAIL"))
                                throw new InvalidOperationException("Manual assessment overwrote or failed to accompany automatic result.");
                            var manualWindow = new ManualAssessmentWindow(editor) { Owner = window, ShowInTaskbar = false };
                            manualWindow.Show();
                            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                            manualWindow.UpdateLayout();
                            var manualBitmap = new RenderTargetBitmap((int)manualWindow.ActualWidth, (int)manualWindow.ActualHeight,
                                96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                            manualBitmap.Render(manualWindow);
                            var manualEncoder = new PngBitmapEncoder();
                            manualEncoder.Frames.Add(BitmapFrame.Create(manualBitmap));
                            using (var manualStream = File.Create(path + ".assessment.png")) manualEncoder.Save(manualStream);
                            manualWindow.Close();
                            // The report is written after the manual assessment so it contains
                            // that assessment.
                            await File.WriteAllTextAsync(path + ".report.json", model.ReportJson());
                        }
                        if (e.Args.Contains("--authoring-exercise"))
                        {
                            // An isolated store makes the recovery proof reproducible even after repeated runs.
                            var authorWorkspace = Path.Combine(Path.GetTempPath(), "E2ETester-authoring", Guid.NewGuid().ToString("N"));
                            // A second model over its own folder is disposed before a third one
                            // reopens the folder, so recovery must come from disk.
                            using (var author = new MainViewModel(authorWorkspace))
                            {
                            author.PackageTitle = "Authored package";
                            author.SelectedCase!.Query[0].Value = "edited-page";
                            author.DuplicateCase.Execute(null);
                            // The count rises to 4 only if duplication added one case to the 3
                            // that the fresh model starts with.
                            if (author.Cases.Count != 4) throw new InvalidOperationException("Duplicate failed.");
                            // Move the case down and back up, returning to a deterministic order.
                            author.MoveCaseDown.Execute(null);
                            author.MoveCaseUp.Execute(null);
                            author.DeleteCase.Execute(null);
                            // Deleting the selected case must bring the count back to 3.
                            if (author.Cases.Count != 3) throw new InvalidOperationException("Delete failed.");
                            author.SelectedCase = author.Cases[0];
                            // The draft is saved with the first case selected, which the recovered
                            // model is then checked against.
                            await author.SaveDraftAsync();
                            }
                            using (var recovered = new MainViewModel(authorWorkspace))
                            {
                            await recovered.RestoreDraft.RunAsync();
                            // Recovery must keep the edited value and also the original value,
                            // shown through OriginalLabel and IsChanged.
                            if (recovered.PackageTitle != "Authored package" ||
                                recovered.SelectedCase?.Query[0].Value != "edited-page" ||
                                recovered.SelectedCase.Query[0].OriginalLabel != "Original: e2e-tester" ||
                                !recovered.SelectedCase.Query[0].IsChanged)
                                throw new InvalidOperationException($"Draft recovery lost original values or edits: {recovered.Message}");
                            recovered.SelectedCase.Query[0].Restore.Execute(null);
                            // Restore must put back the original "e2e-tester", which proves the
                            // original was stored in the draft.
                            if (recovered.SelectedCase.Query[0].Value != "e2e-tester") throw new InvalidOperationException("Recovered original cannot be restored.");
                            }
                            // The same edit is repeated on the window's own model, so the final
                            // screenshot shows an edited and recovered case.
                            model.PackageTitle = "Authored package";
                            model.SelectedCase!.Query[0].Value = "edited-page";
                            await model.SaveDraftAsync();
                            await model.RestoreDraft.RunAsync();
                        }
                        if (e.Args.Contains("--authentication-exercise"))
                        {
                            model.NewIdentity.Execute(null);
                            // A browser login on a new, unconfigured identity must be refused.
                            // Afterwards there must be no browser session, an empty secret, no
                            // busy state and a message mentioning the HTTPS authority.
                            await model.LoginBrowser.RunAsync();
                            if (model.SelectedIdentity?.BrowserSession is not null ||
                                model.SelectedIdentity?.Secret != "" ||
                                model.Busy || !model.Message.Contains("HTTPS authority"))
                                throw new InvalidOperationException("Invalid browser configuration was not safely rejected.");
                            window.RequestTabs.SelectedIndex = 3;
                        }
                        if (e.Args.Contains("--history-exercise"))
                        {
                            string? selectedId = null;
                            // The callback records whichever run id the history window opens.
                            var history = model.CreateRunHistory(id => selectedId = id);
                            await history.LoadAsync(0);
                            // Both seeded runs must load, with the unfinished one first.
                            if (history.Runs.Count != 2 || history.Runs[0].Id != "unfinished-history-demo")
                                throw new InvalidOperationException("History did not load the saved sessions.");
                            var historyWindow = new RunHistoryWindow(history) { Owner = window, ShowInTaskbar = false };
                            historyWindow.Show(); await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                            historyWindow.UpdateLayout();
                            var historyBitmap = new RenderTargetBitmap((int)historyWindow.ActualWidth, (int)historyWindow.ActualHeight,
                                96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                            historyBitmap.Render(historyWindow);
                            var historyEncoder = new PngBitmapEncoder();
                            historyEncoder.Frames.Add(BitmapFrame.Create(historyBitmap));
                            using (var historyStream = File.Create(path + ".history.png")) historyEncoder.Save(historyStream);
                            // Given the order checked above, Runs[1] is the finished run, and Open
                            // passes its id to the callback.
                            history.Selected = history.Runs[1];
                            history.Open.Execute(null);
                            historyWindow.Close();
                            // A finished run is for review only: Send and Finish must be disabled
                            // while export stays enabled, and the report must name that run.
                            await model.RestoreRunAsync(selectedId);
                            if (model.Send.CanExecute(null) || model.Finish.CanExecute(null) ||
                                !model.ExportReport.CanExecute(null) || !model.ReportJson().Contains("finished-history-demo"))
                                throw new InvalidOperationException("Finished history must support review, not execution.");
                            // The unfinished run, restored by its known id, must allow Send again.
                            await model.RestoreRunAsync("unfinished-history-demo");
                            if (!model.Send.CanExecute(null))
                                throw new InvalidOperationException("Unfinished history cannot resume.");
                        }
                        if (e.Args.Contains("--exercise"))
                        {
                        // The main flow sends the health case, changes a query value and resends
                        // to get two attempts with recorded changes, adds a variation (4 cases),
                        // then moves to the POST and negative cases, each of which must pass.
                        await model.Send.RunAsync();
                        if (model.SelectedAttempt is not { Verdict: Verdict.Pass }) throw new InvalidOperationException($"Desktop health case failed: {model.Message}");
                        model.SelectedCase!.Query[0].Value = "manual-variation"; await model.Send.RunAsync();
                        if (model.Attempts.Count != 2 || model.SelectedAttempt?.Changes.Count == 0) throw new InvalidOperationException("Desktop rerun did not retain changes.");
                        await model.AddVariation.RunAsync(); await model.Send.RunAsync();
                        if (model.Cases.Count != 4 || model.SelectedAttempt is not { Verdict: Verdict.Pass }) throw new InvalidOperationException("Desktop variation failed.");
                        model.Next!.Execute(null); await model.Send.RunAsync();
                        if (model.SelectedAttempt is not { Verdict: Verdict.Pass }) throw new InvalidOperationException("Desktop POST case failed.");
                        model.Next!.Execute(null); await model.Send.RunAsync();
                        if (model.SelectedAttempt is not { Verdict: Verdict.Pass }) throw new InvalidOperationException("Desktop negative case failed.");
                        await File.WriteAllTextAsync(path + ".report.json", model.ReportJson());
                        // The package file written here is a fresh Demo package, not the edited
                        // one in the model.
                        await File.WriteAllTextAsync(path + ".package.json", PackageJson.Write(MainViewModel.Demo()));
                        // Visiting tabs 0 to 5 with an idle wait after each builds every editor,
                        // so any of their binding warnings reach the log.
                        foreach (var tab in new[] { 0, 1, 2, 3, 4, 5 })
                        {
                            window.RequestTabs.SelectedIndex = tab;
                            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                        }
                        // Persist an unsaved edit, then restore it through the same recovery command.
                        model.SelectedCase = model.Cases[0];
                        window.RequestTabs.SelectedIndex = 0; // Restore the original shape after exercising every editor.
                        // The draft taken here holds "manual-variation". The value changed after
                        // it must be discarded by the restore, while the two attempts remain,
                        // DuplicateCase stays disabled and Send stays enabled.
                        await model.SaveDraftAsync();
                        model.SelectedCase.Query[0].Value = "discard-this-unsaved-change";
                        await model.RestoreDraft.RunAsync();
                        if (model.SelectedCase?.Query[0].Value != "manual-variation" || model.Attempts.Count != 2 ||
                            model.DuplicateCase.CanExecute(null) || !model.Send.CanExecute(null))
                            throw new InvalidOperationException("Run-linked draft recovery changed history or authoring restrictions.");
                        }
                        if (e.Args.Contains("--database-exercise"))
                        {
                            // With the database demo loaded, the fixture query must return exactly
                            // two rows.
                            await model.LoadDatabaseDemo.RunAsync();
                            // The main model's ApplyFixture is given to the database view before
                            // SelectFixture runs, and the check after SelectFixture expects the
                            // selected case to have a fixture.
                            model.Database.UseFixture = model.ApplyFixture;
                            await model.Database.RunQuery.RunAsync();
                            if (model.Database.ResultView?.Count != 2) throw new InvalidOperationException($"Desktop fixture query failed: {model.Database.Message}");
                            model.Database.SelectedRow = model.Database.ResultView[0];
                            model.Database.SelectFixture.Execute(null);
                            if (model.SelectedCase?.Fixture is null) throw new InvalidOperationException($"Desktop fixture selection failed: {model.Database.Message}");
                            await model.Send.RunAsync();
                            // With a required database check still unverified, the attempt must
                            // stay Inconclusive rather than pass.
                            if (model.SelectedAttempt is not { Verdict: Verdict.Inconclusive }) throw new InvalidOperationException($"Required DB check did not stay pending: {model.Message}");
                            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                            window.UpdateLayout();
                            var inconclusiveBitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight,
                                96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                            inconclusiveBitmap.Render(window);
                            var inconclusiveEncoder = new PngBitmapEncoder();
                            inconclusiveEncoder.Frames.Add(BitmapFrame.Create(inconclusiveBitmap));
                            // The Inconclusive state is captured before verification changes it.
                            using (var inconclusiveStream = File.Create(path + ".inconclusive.png")) inconclusiveEncoder.Save(inconclusiveStream);
                            // Verifying the database check must turn the same attempt into a Pass.
                            await model.VerifyDatabase.RunAsync();
                            if (model.SelectedAttempt is not { Verdict: Verdict.Pass }) throw new InvalidOperationException($"Desktop DB verification failed: {model.Message}");
                            await File.WriteAllTextAsync(path + ".report.json", model.ReportJson());
                            await File.WriteAllTextAsync(path + ".package.json", PackageJson.Write(MainViewModel.DatabaseDemoPackage()));
                            // The database window is rendered separately as ".studio.png", and
                            // request tab 5 is left selected for the final capture.
                            var studio = new DatabaseWindow(model.Database) { ShowInTaskbar = false, Owner = window };
                            studio.Show();
                            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                            studio.UpdateLayout();
                            var studioBitmap = new RenderTargetBitmap((int)studio.ActualWidth, (int)studio.ActualHeight,
                                96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                            studioBitmap.Render(studio);
                            var studioEncoder = new PngBitmapEncoder();
                            studioEncoder.Frames.Add(BitmapFrame.Create(studioBitmap));
                            using (var studioStream = File.Create(path + ".studio.png")) studioEncoder.Save(studioStream);
                            studio.Close();
                            window.RequestTabs.SelectedIndex = 5;
                        }
                        // The last idle wait lets earlier tab and window changes settle before the
                        // main capture.
                        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                        // The activity banner is collapsed so transient status text stays out of
                        // the final image.
                        window.ActivityBanner.Visibility = Visibility.Collapsed;
                        window.UpdateLayout();
                        var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight,
                            96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                        bitmap.Render(window);
                        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                        // The final screenshot is written to the smoke path itself, with no
                        // suffix.
                        using (var stream = File.Create(path)) encoder.Save(stream);
                        // The binding log is flushed and closed before shutdown, so it is complete
                        // when the exit code is read.
                        bindingErrors!.Flush(); bindingErrors.Close();
                        // Exit code 0 means every requested exercise passed.
                        window.Close(); Shutdown(0);
                    }
                    catch (Exception ex)
                    {
                        // On failure the full exception goes to the smoke path plus ".error.txt".
                        // The binding log is flushed but not closed, and the exit code is 1.
                        File.WriteAllText(path + ".error.txt", ex.ToString());
                        bindingErrors?.Flush();
                        Shutdown(1);
                    }
                };
            }
            // Show raises Loaded, which starts the smoke exercises when they are attached.
            window.Show();
        }
        catch (Exception ex)
        {
            // smokeArg is out of scope here, so smoke mode is detected again from the raw
            // arguments.
            if (e.Args.Any(a => a.StartsWith("--smoke=")))
            {
                // The error goes to a fixed file in the temp folder, since the failure may have
                // happened before the smoke path was resolved.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "E2ETester-smoke-error.txt"), ex.ToString());
                Shutdown(1);
                return;
            }
            // Use domain-relevant copy for known package/document failures.
            var invalidInput = ex is PackageFieldValidationException or JsonException or InvalidDataException;
            // Package validation, JSON and invalid-data errors get the invalid-contents text,
            // other IOExceptions get the file-access text, and everything else gets the generic
            // text. The exception message follows after a blank line.
            MessageBox.Show((invalidInput
                    ? "A package or saved document could not be loaded because its contents are invalid. No tests were sent."
                    : ex is IOException ? "A file or workspace could not be opened. Check file access and whether another instance is using the workspace."
                    : "E2E Tester could not start.") + "\n\n" + ex.Message, "E2E Tester", MessageBoxButton.OK, MessageBoxImage.Error);
            // Every interactive startup failure also ends the process with code 1 once the message
            // box is closed.
            Shutdown(1);
        }
    }
}
