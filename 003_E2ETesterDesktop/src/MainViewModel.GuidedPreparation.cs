/*
 * Applies a temporary guided permission change to a test identity within a run, and records what
 * is needed to restore the original value later. Guards reject concurrent work, unreadable
 * recovery state or a finished run. The plan is then validated and resolved, earlier preparations
 * are restored, and the current run is reused or a new one is started. The original value is read
 * before the change is applied, audited and followed by login invalidation.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;
using E2ETester.Application;
using E2ETester.Core;
using E2ETester.Infrastructure;

namespace E2ETester.Desktop;

public sealed partial class MainViewModel : Observable, IDisposable
{
    async Task ApplyPreparationAsync(string identityRef, PreparationPlan plan, TestCase action)
    {
        if (Busy || Database.Busy || preparationRecoveryUnreadable) throw new InvalidOperationException("Finish active work or resolve recovery before changing permissions.");
        if (run?.FinishedAt is not null) throw new InvalidOperationException("Start a new run before applying temporary permissions. Cleanup requests can still use the finished run.");
        Preparations.Validate(plan);
        // For API-value plans needing a fresh login, the identity being changed must not also make
        // the capture or update request.
        if (plan.Kind == PreparationKind.ApiValue && plan.RequireFreshLogin && (plan.CaptureRequest.IdentityRef == identityRef || plan.UpdateRequest.IdentityRef == identityRef))
            throw new InvalidOperationException("Use a separate administrator identity for permission capture and restoration.");
        var identity = Identities.SingleOrDefault(i => i.Alias == identityRef) ?? throw new InvalidOperationException("Choose the test identity whose permissions are being changed.");
        plan = await ResolvePreparation(plan);
        // Read before any change, so the recovery record holds only its hash.
        string previousToken = identity.Secret;
        Busy = true;
        try
        {
            await RestorePreparationsAsync();
            run ??= await coordinator.StartAsync(CurrentPackage(), BaseUrl);
            var recovery = new PreparationRecovery { RunId = run.Id, PackageId = package.Id, CaseId = "$action:" + action.Id,
                BaseUrl = BaseUrl, IdentityRef = identityRef, PreviousTokenHash = TokenHash(previousToken), Plan = PackageJson.Clone(plan),
                ConnectionFingerprint = plan.Kind == PreparationKind.DatabaseValue ? TokenHash(Database.Connections.SingleOrDefault(c => c.Alias == plan.ConnectionRef)?.ConnectionString ?? "") : "" };
            var target = Target(recovery);
            // The original value is captured first, so the recovery record knows what to return
            // to.
            recovery = recovery with { OriginalJson = await target.ReadAsync(plan, default) };
            // The record is added before applying, so a failed or partial apply still leaves it
            // available for restoration.
            preparations.Add(recovery);
            Exception? applyException = null;
            // The exception is held so the audit below runs whether applying succeeded or failed.
            try { await Preparations.ApplyAsync(recovery, target, PersistPreparations, default); }
            catch (Exception ex) { applyException = ex; }
            await AuditPreparation(recovery);
            // Rethrows with the original stack trace, which skips login invalidation and the
            // success message.
            if (applyException is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(applyException).Throw();
            await InvalidatePreparedLogin(recovery);
            Message = "Guided Action applied and verified successfully. The database value was updated. Existing JWTs are unchanged; sign in for a new token if needed. Restore changes returns the captured original value.";
        }
        finally { Busy = false; Changed(nameof(PreparationStatus)); NotifyRun(); }
    }
}
