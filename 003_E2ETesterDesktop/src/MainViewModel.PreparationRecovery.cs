/*
 * Tracks changes made to a database or API before a test case is sent, and stores a recovery entry
 * for each so the change can be undone later. InitializePreparation loads the saved entries from a
 * "Preparation" folder under the workspace. If they cannot be read, a flag blocks both restoring
 * and sending. Restoring builds a database or API target for each unrestored entry and records
 * every outcome in that entry's run. Before a send, EnsurePreparationReady checks the entry's
 * scope, any pending entries, whether the plan has changed, and whether the identity holds a fresh
 * JWT. The readiness members return cached values that are refreshed when the observed identity
 * changes.
 */
using System.Collections.ObjectModel; using System.IO; using System.Text.RegularExpressions; using System.Windows.Input; using E2ETester.Application; using E2ETester.Core;
namespace E2ETester.Desktop; public sealed partial class MainViewModel:Observable,IDisposable {
/// <summary>
/// Messages are chosen in priority order: an unreadable recovery file, then any unrestored entry,
/// then the selected case's plan, then a case with no plan.
/// </summary>
public string PreparationStatus=>preparationRecoveryUnreadable?"Preparation recovery could not be read. Restore access to the workspace before continuing.":preparations.Any(p=>p.Status!="restored")?"Prepared changes are active. Sign in again if required. Restore changes before finishing.":SelectedCase?.Baseline.Preparation is {} plan?plan.Title+(E2ETester.Application.PermissionIdentity.IsPermissionPlan(plan)?" · reuse the matching named JWT; Prepare only when needed.":" · select Prepare before sending."):"No preparation required for this case.";
/// <summary>
/// The load is run through Task.Run and blocked on synchronously. Any exception sets the unreadable
/// flag instead of failing startup. Editing a plan is disabled while a run exists or a preparation
/// is pending.
/// </summary>
void InitializePreparation(string workspace) { preparationStore=new(Path.Combine(workspace,"Preparation")); try{preparations=Task.Run(()=>preparationStore.LoadAsync<List<PreparationRecovery>>()).GetAwaiter().GetResult()??new();}catch{preparationRecoveryUnreadable=true;} ReviewTesterSetup=Command(ReviewTesterSetupAsync,()=>!Database.Busy); ConfigurePreparation=new(()=>{if(SelectedCase==null)return;PreparationWindow window=new(SelectedCase.Baseline.Preparation,false){Owner=PreparationOwner()};if(window.ShowDialog()==true){SelectedCase.Baseline.Preparation=window.Plan;Changed(nameof(PreparationStatus));RefreshCommands();}},()=>!Busy&&run==null&&SelectedCase!=null&&!HasPendingPreparation); PrepareCase=Command(PrepareSelectedCaseAsync,()=>SelectedCase?.Baseline.Preparation!=null&&run?.FinishedAt==null); RestorePreparation=Command(RestorePreparationsAsync,()=>preparations.Any(p=>p.Status!="restored")); }
System.Windows.Window? PreparationOwner()=>System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(w=>w.DataContext==this);
Task PersistPreparations()=>preparationStore!.SaveAsync(preparations);
/// <summary>
/// Returns the uppercase hex SHA-256 of the UTF-8 bytes. The result is compared against stored
/// fingerprints and previous-token hashes.
/// </summary>
static string TokenHash(string token)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)));
/// <summary>
/// A database entry needs a connection with the same alias. An empty fingerprint skips the check
/// that the connection string is unchanged. An API entry needs the current base URL to match. HTTP
/// evidence from the restore is added to the entry itself.
/// </summary>
IPreparationTarget Target(PreparationRecovery entry){if(entry.Plan.Kind==PreparationKind.DatabaseValue){DatabaseConnectionProfile connection=Database.Connections.SingleOrDefault(c=>c.Alias==entry.Plan.ConnectionRef)?.Profile??throw new InvalidOperationException("Add the preparation's database connection in Query Studio first: "+entry.Plan.ConnectionRef);if(entry.ConnectionFingerprint.Length>0&&TokenHash(connection.ConnectionString)!=entry.ConnectionFingerprint)throw new InvalidOperationException("Restore the original database connection profile before restoring this preparation.");return new E2ETester.Infrastructure.DatabasePreparationTarget(connection);}if(BaseUrl!=entry.BaseUrl)throw new InvalidOperationException("Switch to the preparation's original base URL before restoring API changes.");return new E2ETester.Infrastructure.ApiPreparationTarget(entry.BaseUrl,new E2ETester.Infrastructure.HttpTransport(10485760),async(alias,token)=>await (Identities.SingleOrDefault(i=>i.Alias==alias)??throw new InvalidOperationException("Configure the preparation API identity: "+alias)).ResolveAsync(token),evidence=>entry.HttpEvidence.Add(evidence));}
/// <summary>
/// Only raises a change notification for SelectedIdentity, so bindings re-read the login state.
/// </summary>
Task InvalidatePreparedLogin(PreparationRecovery entry){Changed(nameof(SelectedIdentity));return Task.CompletedTask;}
/// <summary>
/// Uses the active run when its id matches. Otherwise it resumes the run by id, and an empty RunId
/// skips auditing. A non-null outcome overrides the entry's status in the log.
/// </summary>
async Task AuditPreparation(PreparationRecovery entry,string? outcome=null){var audited=run?.Id==entry.RunId?run:entry.RunId.Length>0?await coordinator.ResumeAsync(entry.RunId):null;if(audited==null)return;(audited.PreparationLog??=new()).Add(Preparations.Audit(entry,Identities.Select(i=>i.Secret))with{Status=outcome??entry.Status});await coordinator.SaveAsync(audited);}
/// <summary>
/// Entries are undone in reverse list order. The first failure is audited as restoration_failed and
/// rethrown, leaving later entries untouched. Busy is reset to its earlier value rather than to
/// false.
/// </summary>
async Task RestorePreparationsAsync(){if(preparationRecoveryUnreadable)throw new InvalidOperationException(PreparationStatus);bool wasBusy=Busy;Busy=true;try{foreach(var entry in preparations.Where(p=>p.Status!="restored").Reverse()){try{await E2ETester.Application.Preparations.RestoreAsync(entry,Target(entry),PersistPreparations,default);}catch{await AuditPreparation(entry,"restoration_failed");throw;}await InvalidatePreparedLogin(entry);await AuditPreparation(entry);}Message="Prepared changes restored and verified. Saved JWT identities remain available until expiry.";}finally{Busy=wasBusy;Changed(nameof(PreparationStatus));RefreshCommands();}}
void EnsurePreparationScope(){if(preparationRecoveryUnreadable)throw new InvalidOperationException(PreparationStatus);if(PreparationOutOfScope())throw new InvalidOperationException("Restore prepared changes before sending outside their case and run.");}
/// <summary>
/// An entry blocks sending when it is unrestored, is not an applied permission plan, and any of
/// these hold: it is not applied, there is no run, the run or package differs, the base URL
/// differs, or the case differs. Case ids starting with "$action:" skip the case check. For
/// example, an applied entry for case A blocks a send while case B is selected.
/// </summary>
bool PreparationOutOfScope()=>preparations.Any(p=>p.Status!="restored"&&!(PermissionIdentity.IsPermissionPlan(p.Plan)&&p.Status=="applied")&&(p.Status!="applied"||run==null||p.RunId!=run.Id||p.PackageId!=package!.Id||(!p.CaseId.StartsWith("$action:",StringComparison.Ordinal)&&(p.CaseId!=SelectedCase?.Baseline.Id||SelectedCase?.Baseline.Preparation==null))||p.BaseUrl!=BaseUrl));
/// <summary>
/// The serialized plan is compared with the recovery's plan after copying in the recovery's
/// ValueJson. This means only the value may differ; any other edit forces a new preparation.
/// Permission plans return early once the identity matches, using the browser session's expiry if
/// present.
/// </summary>
async Task EnsurePreparationReady(IdentitySession identity){EnsurePreparationScope();if(preparationRecoveryUnreadable)throw new InvalidOperationException(PreparationStatus);if(preparations.Any(p=>p.Status=="pending"))throw new InvalidOperationException("Resolve pending preparation changes with Restore changes before sending.");if(SelectedCase?.Baseline.Preparation is not {} plan)return;await IdentityBindings.CheckSameAccountAsync(plan,identity,ResolveSetupIdentity);plan=await ResolvePreparation(plan);if(PermissionIdentity.IsPermissionPlan(plan)){if(PermissionIdentity.Matches(plan,identity,SelectedIdentity?.BrowserSession?.Identity.ExpiresAt??SelectedIdentity?.ExpiresAt))return;throw new InvalidOperationException($"Identity '{identity.Alias}' needs a valid JWT with {plan.JwtClaim} = {plan.ValueJson}. Select Prepare only if you need to change the account, then sign in for this named identity.");}var recovery=preparations.LastOrDefault(p=>p.Status=="applied"&&p.PackageId==package!.Id&&p.CaseId==SelectedCase.Baseline.Id&&p.BaseUrl==BaseUrl)??throw new InvalidOperationException("Select Prepare before sending this case.");if(PackageJson.Write(plan with{ValueJson=recovery.Plan.ValueJson})!=PackageJson.Write(recovery.Plan))throw new InvalidOperationException("Preparation configuration changed. Restore changes and prepare again before sending.");CheckPreparedIdentity(recovery,identity);}
/// <summary>
/// A fresh login requires the same alias, a non-blank secret, and a token hash different from the
/// one recorded before preparation. The JWT payload segment is turned from base64url into base64
/// and padded to a multiple of four. For example, 22 characters become 24 by adding two '=' signs.
/// The claim mismatch exception is not in the filter, so it propagates unchanged.
/// </summary>
static void CheckPreparedIdentity(PreparationRecovery entry,IdentitySession identity){var plan=entry.Plan;if(!plan.RequireFreshLogin||PermissionIdentity.Matches(plan,identity))return;if(identity.Alias!=entry.IdentityRef||string.IsNullOrWhiteSpace(identity.Secret)||TokenHash(identity.Secret)==entry.PreviousTokenHash)throw new InvalidOperationException("Sign in again using the same named identity to obtain a new JWT after preparation.");if(plan.JwtClaim.Length>0){try{var part=identity.Secret.Split('.')[1].Replace('-', '+').Replace('_', '/');using var claims=System.Text.Json.JsonDocument.Parse(Convert.FromBase64String(part.PadRight((part.Length+3)/4*4,'=')));var refreshed=claims.RootElement.GetProperty(plan.JwtClaim);var expected=Preparations.Scalar(entry.Plan.ValueJson);if(refreshed.ToString()!=expected.ToString())throw new InvalidOperationException("The refreshed JWT does not contain the prepared claim value. Sign in again before sending.");}catch(Exception ex)when(ex is FormatException or System.Text.Json.JsonException or IndexOutOfRangeException or KeyNotFoundException){throw new InvalidOperationException("The new JWT must contain the claim configured by the preparation.");}}}
public string ReadinessText=>readinessText;
public string ReadinessState=>readinessState;
public string ReadinessDetail=>readinessDetail;
public string? ReadinessActionLabel=>readinessActionLabel;
public ICommand? ReadinessAction=>readinessAction;
public bool HasReadinessAction=>readinessAction!=null;
public string? AuthActionLabel=>authActionLabel;
public ICommand? AuthAction=>authAction;
public bool HasAuthAction=>authAction!=null;
public bool AuthActionIsPrimary=>authActionIsPrimary;
/// <summary>
/// Created on first access. It does nothing if no case has the blocking id.
/// </summary>
public ActionCommand SelectBlockingCase=>selectBlockingCase??=new(()=>{var blocked=Cases.FirstOrDefault(c=>c.Baseline.Id==blockingCaseId);if(blocked!=null)SelectedCase=blocked;},()=>!Busy&&blockingCaseId!=null);
/// <summary>
/// Returns early for the same instance so the handler is never attached twice. Otherwise it
/// detaches from the old editor before attaching to the new one.
/// </summary>
void ObserveIdentity(IdentityEditor? identity){if(ReferenceEquals(observedIdentity,identity))return;if(observedIdentity!=null)observedIdentity.PropertyChanged-=IdentityChanged;observedIdentity=identity;if(observedIdentity!=null)observedIdentity.PropertyChanged+=IdentityChanged;}
/// <summary>
/// Only SessionDescription changes trigger a readiness refresh.
/// </summary>
void IdentityChanged(object? sender,System.ComponentModel.PropertyChangedEventArgs e){if(e.PropertyName==nameof(IdentityEditor.SessionDescription))RefreshReadiness();}
}
