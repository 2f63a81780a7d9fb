/*
 * Turns an editable test package into cases and sends one case at a time, with the coordinator
 * starting and saving a run on the first send. The constructor builds the store and the
 * coordinator and wires every command. Each command created through Command is disabled while
 * Busy. LoadPackage resets the run and rebuilds Cases from a cloned package, and CurrentPackage
 * builds the snapshot that export and runs use. SendAsync checks preparation, token, fixture and
 * applicability in turn, then shares Busy and the cancellation source with Cancel until its
 * finally block clears them.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using E2ETester.Application;
using E2ETester.Core;
using E2ETester.Infrastructure;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using MySqlConnector;

namespace E2ETester.Desktop;

public sealed partial class MainViewModel : Observable,IDisposable
{
    private readonly SemaphoreSlim draftGate=new(1,1);
    private string lastDraft="";
    private string savedWorkSignature="";
    private TestPackage package=new(); private string baseUrl="http://localhost:5188"; private string message="Open a test package or explore the local demo. Nothing runs automatically.";
    /// <summary>
    /// Identities starts with one editor, which LoadPackage relies on when it falls back to
    /// Identities[0].
    /// </summary>
    public ObservableCollection<CaseEditor> Cases{get;}=new(); public ObservableCollection<Attempt> Attempts{get;}=new(); public ObservableCollection<IdentityEditor> Identities{get;}=[new()]; private string lastReviewer="";
    public DatabaseViewModel Database{get;}=new();
    private string updateLabel="Updates…";
    private string swaggerUrl="https://api.example.test/swagger/";
    private List<PreparationRecovery> preparations=[];
    private string readinessText="", readinessState="Info", readinessDetail="";
    private bool prettyPrintResponse=true,wrapResponse=true;

    public ObservableCollection<LibraryEntry> Library{get;}=new();
    public ObservableCollection<string> Environments{get;}=new();
    private string environmentName="Local";
    private string diagnostics="";

    public MainViewModel(string workspace,string sessionDirectory=null)
    {
        rememberedSessions=sessionDirectory==null?null:new(sessionDirectory);
        // True only when the session directory resolves to the default directory; full paths are
        // compared ignoring case, so relative or differently cased paths still match.
        useLocalDefaultSuite=sessionDirectory!=null&&Path.GetFullPath(sessionDirectory).Equals(Path.GetFullPath(RememberedSessions.DefaultDirectory),StringComparison.OrdinalIgnoreCase);
        workspacePath=Path.GetFullPath(workspace); store=new(workspace); coordinator=new(store,new HttpTransport(10_485_760));
        // Send is enabled only with a selected case and either no finished run or the playground,
        // where a finished run is replaced on the next send.
        Import=Command(ImportAsync); ExportPackage=Command(ExportPackageAsync); Send=Command(SendAsync,()=>SelectedCase != null&&(run?.FinishedAt==null||IsPlayground)); ExportReport=Command(ExportReportAsync,()=>run != null);
        SaveResponse=Command(SaveResponseAsync,()=>SelectedAttempt?.Response is { Truncated:false,ErrorCode:null } );
        Finish=Command(FinishAsync,()=>run != null&&run.FinishedAt==null); Resume=Command(ResumeAsync);
        AddVariation=Command(AddVariationAsync,()=>SelectedCase != null && run?.FinishedAt == null);
        BrowseRuns=Command(BrowseRunsAsync);
        ReviewAttempt=Command(ReviewAttemptAsync,()=>SelectedAttempt is { State:not AttemptState.Running });
        // Pre-sets a Fail verdict and opens the assessment dialog modally, owned by the main
        // window whose DataContext is this view model.
        MarkAttemptFailed=new(() =>
        {
            var evidence=CreateAssessmentEditor();
            evidence.Verdict=Verdict.Fail;
            new ManualAssessmentWindow(evidence){Owner=System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(w=>w.DataContext==this)}.ShowDialog();
        },()=>!Busy && run is { FinishedAt:null } && SelectedAttempt is { State:not AttemptState.Running });
        // Next and Previous bound the index: with 3 cases, Next is enabled at indexes 0 and 1 and
        // Previous at 1 and 2.
        Cancel=new(()=>cancellation?.Cancel(),()=>Busy); Next=new(()=>Navigate(1),()=>!Busy&&SelectedCase != null&&Cases.IndexOf(SelectedCase)<Cases.Count-1); Previous=new(()=>Navigate(-1),()=>!Busy&&SelectedCase != null&&Cases.IndexOf(SelectedCase)>0);
        // In the playground a new case drops the current run. Titles count from the list size, so
        // adding to 2 cases yields "Test 3".
        NewCase=new(() => { if(IsPlayground)run=null;var editor=new CaseEditor(new(){Title=$"Test {Cases.Count+1}"});Cases.Add(editor);SelectedCase=editor;Changed(nameof(Progress)); },()=>!Busy&&(run == null||IsPlayground)); NewRun=new(ResetRun,()=>!Busy); AddQuery=new(()=>SelectedCase?.Query.Add(new(new(){Name="parameter"})),()=>!Busy&&SelectedCase != null); AddHeader=new(()=>SelectedCase?.Headers.Add(new(new(){Name="X-Header"})),()=>!Busy&&SelectedCase != null); AddCheck=new(()=>SelectedCase?.Checks.Add(new()),()=>!Busy&&SelectedCase != null); NewIdentity=new(()=>SelectedIdentity=AddIdentity(NextIdentityAlias()),()=>!Busy);
        LoginBrowser=Command(LoginBrowserAsync,()=>SelectedIdentity?.IsConfigurable==true); ForgetLogin=new(()=>{SelectedIdentity?.ForgetBrowser();Message="Browser session removed from this identity. The browser's own sign-in session is unchanged.";},()=>!Busy&&SelectedIdentity?.IsConfigurable==true);
        // Both stores live in a "Connections" folder beside the session directory. A profile is
        // dropped from saved connections when removing or when the user did not ask to remember it
        // locally.
        if(sessionDirectory!=null){connectionDefaults=new(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(sessionDirectory)),"Connections"));savedConnections=new(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(sessionDirectory)),"Connections"));Database.SaveConnectionDefaults=(c,remove)=>{savedConnections.Save(BaseUrl,c.Profile,remove||!c.RememberLocally);connectionDefaults.Save(BaseUrl,DatabaseConnectionDetails.Read(c.Profile).Database,remove);};}
        InitializeDatabase(); InitializeAuthoring(); InitializeWorkspace(workspace); InitializeDiagnostics(); InitializeTools(); InitializeGuidedActions(); InitializePreparation(workspace);
        LoadDatabaseDemo=Command(()=>LoadDatabaseDemoAsync(workspace));
        // The demo loads after all initializers, and the null-conditional refreshes in
        // RefreshCommands tolerate any command not yet assigned.
        LoadPackage(Demo());
    }

    /// <summary>
    /// Exceptions from the action become Message text instead of propagating; with no allowed
    /// predicate, only Busy gates the command.
    /// </summary>
    private AsyncCommand Command(Func<Task> action,Func<bool> allowed=null) => new(action,ex=>Message="Could not complete action: "+ex.Message,()=>!Busy&&(allowed?.Invoke()??true));
    /// <summary>
    /// Re-raises can-execute and dependent property notifications for every command after state
    /// changes; each uses ?. so unassigned commands are skipped.
    /// </summary>
    private void RefreshCommands()
    {
        OpenGuidedActions?.Refresh();
        Database.RefreshConnectionActions();
        Changed(nameof(AllCasesCompleted));Changed(nameof(NextIsPrimary));Changed(nameof(PreparationStatus));Changed(nameof(HasPendingPreparation));Changed(nameof(HasCasePreparation));PrepareCase?.Refresh();RestorePreparation?.Refresh();ConfigurePreparation?.Refresh();foreach(var command in new AsyncCommand[] { Import,ExportPackage,Send,ExportReport,SaveResponse,Finish,Resume,AddVariation,BrowseRuns})command?.Refresh();foreach(var command in new ActionCommand[] { Cancel,Next,Previous,NewCase,NewRun,AddQuery,AddHeader,AddCheck,NewIdentity})command?.Refresh();ReviewTesterSetup?.Refresh();OpenDatabase?.Refresh();AddDatabaseCheck?.Refresh();VerifyDatabase?.Refresh();LoadDatabaseDemo?.Refresh();LoginBrowser?.Refresh();ForgetLogin?.Refresh();ReviewAttempt?.Refresh();MarkAttemptFailed?.Refresh();CopyCurl?.Refresh();OpenSwagger?.Refresh();RemoveField?.Refresh();LoadCloudSample?.Refresh();OpenUpdates?.Refresh();ManageIdentities?.Refresh();OpenPlayground?.Refresh();ImportOpenApi?.Refresh();ViewReport?.Refresh();foreach(var command in new AsyncCommand[] { OpenWorkspace,SaveEnvironment,LoadEnvironment,ForgetEnvironment,SaveLibrary,LoadLibrary,BackupWorkspace,ExportDiagnostics})command?.Refresh();SaveDraft?.Refresh();RestoreDraft?.Refresh();DuplicateCase?.Refresh();DeleteCase?.Refresh();MoveCaseUp?.Refresh();MoveCaseDown?.Refresh();Changed(nameof(CanAuthor));RefreshReadiness();}
    /// <summary>
    /// New identities start as Bearer with no secret.
    /// </summary>
    private IdentityEditor AddIdentity(string alias){var editor=new IdentityEditor{Alias=alias,Kind=AuthKind.Bearer};Identities.Add(editor);return editor;}
    private void LoadPackage(TestPackage value,bool selectFirst=true)
    {
        draftRecoveryBlocked=false;
        sourcePackageFileName=null;
        package=PackageJson.Clone(value);
        run=null;
        Cases.Clear();Attempts.Clear();
        Database.LoadQueries(package.Queries);SeedDatabaseConnections();
        foreach(var testCase in package.Cases)Cases.Add(new(testCase));
        // Referenced identities are added only when the first case is selected, which is what
        // import requests.
        if(selectFirst)IncludeReferencedIdentities();
        BaseUrl=package.BaseUrl;SelectedCase=selectFirst?Cases.FirstOrDefault():null;SelectedIdentity??=Identities[0];
        UpdateSwaggerUrlFromPackage();RestoreRememberedSessions();
        // Advanced panels open automatically when any case uses a fixture query or database
        // checks.
        if(Cases.Any(c=>c.FixtureQueryId.Length>0||c.DatabaseChecks.Count>0))ShowAdvanced=true;
        // Marks the loaded state as saved, then refreshes run-dependent properties and commands.
        MarkWorkSaved();NotifyRun();
    }
    /// <summary>
    /// The schema version follows the features in use: a case with a non-permission preparation
    /// yields "1.7", and with no guided actions or preparations, one case with database checks
    /// yields "1.5". The shallow "with" copy is safe because Cases and Queries are replaced with
    /// fresh lists.
    /// </summary>
    private TestPackage CurrentPackage(){var clone=package with{ };clone.SchemaVersion=package.SchemaVersion=="1.8"||Cases.Select(c=>c.Baseline).Concat(package.GuidedActions??[]).Any(c=>c.Preparation is {} plan&&PermissionIdentity.IsPermissionPlan(plan))?"1.8":package.SchemaVersion=="1.7"||Cases.Any(c=>c.Baseline.Preparation!=null)?"1.7":package.SchemaVersion=="1.6"||package.GuidedActions!=null?"1.6":Cases.Any(c=>c.Baseline.DatabaseChecks.Count>0)?"1.5":"1.4";clone.BaseUrl=BaseUrl;clone.Cases=Cases.Select(c=>c.Definition()).ToList();clone.Queries=PackageJson.Clone(Database.Queries.ToList());return clone;}
    private void NotifyRun()
    {
        OpenGuidedActions?.Refresh();
        Database.CanSaveQueries=run==null;
        Changed(nameof(PackageTitle));
        Changed(nameof(PackageDescription));Changed(nameof(Progress));Changed(nameof(RunLabel));Changed(nameof(HasGuidedActions));Changed(nameof(HasDatabaseWork));RefreshCommands();
    }
    /// <summary>
    /// Builds a full CurrentPackage snapshot on every read to find permission actions.
    /// </summary>
    public bool HasGuidedActions=>package.GuidedActions?.Count>0||PermissionActions.ForPackage(CurrentPackage()).Count>0;
    public bool HasDatabaseWork=>ShowAdvanced||Database.Queries.Count>0||Cases.Any(c=>c.Baseline.DatabaseChecks.Count>0);
    private void LoadAttempts()
    {
        Attempts.Clear();
        // Shows only the selected case's attempts, newest first, so the first selected attempt is
        // the latest.
        if(run != null)foreach(var attempt in run.Attempts.Where(a=>a.CaseId==SelectedCase?.Baseline.Id).Reverse())Attempts.Add(attempt);
        SelectedAttempt=Attempts.FirstOrDefault();
        Changed(nameof(AttemptCountLabel));
        Changed(nameof(NextIsPrimary));
    }
    public bool NextIsPrimary=>!AllCasesCompleted&&Attempts.Count>0;
    /// <summary>
    /// For example, 3 attempts reads "Attempt history · 3 attempts".
    /// </summary>
    public string AttemptCountLabel=>Attempts.Count switch{0=>"Attempt history · none yet",1=>"Attempt history · 1 attempt",_=>$"Attempt history · {Attempts.Count} attempts"};
    public string VerdictSummary=>VerdictText.Replace("\n","  ·  ");

    private async Task ImportAsync()
    {
        var dialog=new OpenFileDialog{Filter="E2E Tester package (*.jsee;*.json)|*.jsee;*.json"}; if(dialog.ShowDialog()!=true)return;
        // Rejects files over 5,000,000 bytes before reading them.
        if(new FileInfo(dialog.FileName).Length>5_000_000)throw new InvalidDataException("Package exceeds the 5 MB limit.");
        // Playground imports skip SuiteDefaults.Ensure, so the package loads as written.
        LoadPackage(IsPlayground?PackageJson.Import(await File.ReadAllTextAsync(dialog.FileName)):SuiteDefaults.Ensure(PackageJson.Import(await File.ReadAllTextAsync(dialog.FileName))),true);RememberPackageFile(dialog.FileName); Message="Package loaded. Review the base URL and authentication before sending.";
    }
    private async Task ExportPackageAsync()
    {
        var current=SuiteDefaults.Ensure(CurrentPackage());
        // Validation runs before the save dialog, so an invalid package fails and reports through
        // the command's message handler without asking for a file.
        PackageJson.Validate(current);
        var dialog=new SaveFileDialog{Filter="E2E Tester package (*.jsee)|*.jsee|JSON package (*.json)|*.json",FileName="test-package.jsee",DefaultExt=".jsee",AddExtension=true};
        // After an atomic write, the draft is saved explicitly too.
        if(dialog.ShowDialog()==true){await Reports.WriteAtomicAsync(dialog.FileName,PackageJson.Write(PackageJson.Clone(current)));await SaveDraftExplicitlyAsync();Message="Package exported with all entered values.";}
    }
    private async Task SendAsync()
    {
        if(SelectedCase is null||SelectedIdentity is null)return;
        // In the playground, a finished run or a changed base URL discards the run so the send
        // starts a new one.
        if(IsPlayground && run is { } previous && (previous.FinishedAt!=null||previous.BaseUrl!=BaseUrl))run=null;EnsurePreparationScope();
        var editor=SelectedCase; var identityEditor=SelectedIdentity;
        // Non-permission preparations need an applied record that matches this package, case and
        // base URL; otherwise nothing is sent.
        if(editor.Baseline.Preparation!=null&&!PermissionIdentity.IsPermissionPlan(editor.Baseline.Preparation))
        {
            var prepared=preparations.Any(p=>p.Status=="applied"&&p.PackageId==package.Id&&p.CaseId==editor.Baseline.Id&&p.BaseUrl==BaseUrl);
            if(!prepared)
            {Message="Select Prepare before signing in and sending this case.";return;}
        }
        if(editor.Baseline.Kind==TestStepKind.SwaggerAuthentication&&identityEditor.BrowserSession is null&&string.IsNullOrWhiteSpace(identityEditor.Secret))
        {
            SwaggerUrl=new Uri(new Uri(BaseUrl.TrimEnd('/')+"/"),editor.Url).AbsoluteUri;
            if(!await ImportSwaggerTokenAsync()){Message="No token imported. In Swagger, read the authorized token, then choose Use token for selected identity. No API request was sent.";return;}
            // The import may change the selected identity, so it is read again.
            identityEditor=SelectedIdentity;
        }
        if(editor.Fixture is null&&(editor.FixtureRequired||ValueBindings.RequiresFixture(editor.Request(identityEditor.Alias))))
        {ShowAdvanced=true;Message="This package requires database data before sending. For /whoami, choose Tools → Cloud test: that API-only package needs no fixtures. Otherwise use Database → Query Studio to select the configured fixture.";return;}
        var applicability=await IdentityBindings.ApplicabilityAsync(editor.Baseline,ResolveSetupIdentity);
        // Applicability warnings abort the send unless Run anyway is set; the thrown text becomes
        // the message.
        if(applicability.Count>0&&!RunAnyway)throw new InvalidOperationException("This case may not apply to this tester: "+string.Join(" ",applicability)+" Review tester setup, or select Run anyway to explicitly override. Expected results will not be changed.");
        var bypassPrerequisites=RunAnyway;
        if(bypassPrerequisites)
        {
            // A supplied confirmation delegate takes priority; otherwise the dialog defaults to
            // Cancel. Declining clears Run anyway and sends nothing.
            if(!(RunAnywayConfirmation?.Invoke() ?? MessageBox.Show(PreparationOwner(),"Run this request despite prerequisites or tester applicability warnings?\n"+string.Join("\n",applicability)+"\nAvailable earlier HTTP responses may supply referenced values even if their test failed. Missing values must still be entered manually. This override is recorded; assertions still run normally.","Run anyway — this request only",MessageBoxButton.OKCancel,MessageBoxImage.Question,MessageBoxResult.Cancel)==MessageBoxResult.OK))
            {RunAnyway=false;return;}
        }
        // With Run anyway, a null resolved request means the user stopped, so the send ends.
        var request=editor.Request(identityEditor.Alias);if(bypassPrerequisites){var prepared=ResolveRunAnywayRequest(request);if(prepared==null){RunAnyway=false;return;}request=prepared;}
        // Checks are cloned before Busy, so edits made while waiting do not affect this attempt.
        var checks=PackageJson.Clone(editor.Checks.ToList());
        // Cancel uses this source; it is disposed and cleared in the finally block.
        Busy=true; cancellation=new();
        try
        {
            var identity=await identityEditor.ResolveAsync(cancellation.Token);
            await EnsurePreparationReady(identity);
            RememberIdentity(identityEditor);identityEditor.RefreshSession();
            // The run is created on the first send from execution baselines, and matching
            // preparations are audited into it.
            if(run is null)
            {
                var started=CurrentPackage() with{Cases=Cases.Select(c=>c.ExecutionBaseline()).ToList()};
                run=await coordinator.StartAsync(started,BaseUrl);
                foreach(var record in preparations.Where(p=>p.PackageId==package.Id&&p.BaseUrl==BaseUrl))await AuditPreparation(record,null);
            }
            // The run keeps the base URL it started with, so a changed field fails here instead of
            // mixing environments.
            if(BaseUrl!=run.BaseUrl)throw new InvalidOperationException("The run's base URL is frozen. Start a new run to change environments.");
            Message="Sending once… You can cancel waiting; the server may still process the request.";
            await ArchiveRunPackageAsync();
            var attempt=await coordinator.ExecuteAsync(run,editor.ExecutionBaseline(),request,checks,identity,cancellation.Token,editor.Fixture,null,true,bypassPrerequisites,true,applicability);
            editor.Status=CaseStatus(attempt);LoadAttempts();
            Message=editor.Status+". Review the evidence, add a variation, or continue to the next case.";
        }
        finally{RunAnyway=false;identityEditor.RefreshSession();cancellation.Dispose();cancellation=null;Busy=false;NotifyRun();LoadAttempts();}
    }

    private async Task LoginBrowserAsync()
    {
        if(SelectedIdentity is not {IsConfigurable:true} identity)return;
        Busy=true;cancellation=new();
        // Existing credentials are cleared before sign-in, so a cancelled or failed login leaves a
        // Bearer identity with no secret.
        identity.ForgetBrowser();identity.Secret="";identity.Kind=AuthKind.Bearer;Changed(nameof(SelectedIdentity));
        try
        {
            Message="Complete sign-in in your browser. Cancel stops waiting; no API request will be sent.";
            var settings=new BrowserLoginSettings(identity.Authority,identity.ClientId,identity.Scope,identity.RedirectUri,identity.ExpectedSubject,identity.AllowLocalHttp);
            identity.InstallBrowser(await BrowserTokenSession.LoginAsync(settings,null,cancellation.Token));
            await RememberBrowserIdentityAsync(identity);
            Changed(nameof(SelectedIdentity));
            Message="Signed in. Review the verified subject and issuer in Authentication before sending. Use another identity profile for a different user.";
        }
        finally{cancellation.Dispose();cancellation=null;Busy=false;}
    }

    private async Task AddVariationAsync()
    {
        if(SelectedCase is null)return;
        // The variation gets a fresh 32-character hex id and points to the selected case through
        // ParentId.
        var definition=SelectedCase.Definition(SelectedIdentity?.Alias); definition.Id=Guid.NewGuid().ToString("N"); definition.ParentId=SelectedCase.Baseline.Id; definition.Title+=" · variation";
        // Inserted directly after the selected case at the same index in both the run package and
        // Cases.
        var index=Cases.IndexOf(SelectedCase)+1;
        if(run != null)
        {
            var copy=PackageJson.Clone(new TestPackage{Cases=[definition]}).Cases[0];
            run.Package.Cases.Insert(index,copy);
            // If saving the run fails, the inserted copy is removed, so the run package and Cases
            // keep the same order.
            try{await coordinator.SaveAsync(run);}catch{run.Package.Cases.RemoveAt(index);throw;}
        }
        var editor=new CaseEditor(definition);
        // The selected case's fixture is copied so the variation can send without selecting data
        // again.
        if(SelectedCase.Fixture is not null)editor.ApplyFixture(SelectedCase.Fixture);
        Cases.Insert(index,editor);SelectedCase=editor;Message="Variation inserted next. Review its expected results before sending.";NotifyRun();
    }
    /// <summary>
    /// Resume restores a run through RestoreRunAsync with a null argument.
    /// </summary>
    private async Task ResumeAsync()=>await RestoreRunAsync(null);
}
