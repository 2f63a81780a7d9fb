/*
 * Prepares the selected test case's identity or data before a request is sent, and restores a
 * locally saved workspace draft. Preparation first checks whether the chosen identity already
 * meets the plan. Otherwise the user confirms the plan in a dialog, a run is started if needed,
 * and a recovery record holding the original value is saved and audited around the write. Draft
 * restore validates the stored draft's version and case ids against its baseline and any recorded
 * run. It then rebuilds the package, queries, case editors and selection.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using E2ETester.Application;
using E2ETester.Core;
using E2ETester.Infrastructure;

namespace E2ETester.Desktop;

public sealed partial class MainViewModel : Observable, IDisposable
{
    /// <summary>
    /// Returns true only when the resolved session belongs to the account the plan expects and
    /// PermissionIdentity.Matches the resolved plan. Expiry comes from the browser session when
    /// there is one, otherwise from the identity itself. Any InvalidOperationException along the
    /// way means the identity cannot be reused rather than an error.
    /// </summary>
    private async Task<bool> CanReusePermissionIdentity(PreparationPlan plan, IdentityEditor identity)
    {
        try
        {
            IdentitySession session = await identity.ResolveAsync(default);
            await IdentityBindings.CheckSameAccountAsync(plan, session, ResolveSetupIdentity);
            PreparationPlan resolved = await ResolvePreparation(plan);
            BrowserTokenSession browserSession = identity.BrowserSession;
            return PermissionIdentity.Matches(resolved, session, browserSession == null ? identity.ExpiresAt : browserSession.Identity.ExpiresAt);
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private async Task PrepareSelectedCaseAsync()
    {
        // An unreadable recovery record blocks new preparation, and the status text becomes the
        // error message.
        if (preparationRecoveryUnreadable)
        {
            throw new InvalidOperationException(PreparationStatus);
        }

        CaseEditor selectedCase = SelectedCase;
        // Works on a cloned plan so the dialog's edits stay out of the case baseline.
        PreparationPlan plan = PackageJson.Clone(selectedCase.Baseline.Preparation);
        IdentityEditor identity = SelectedIdentity;
        if (identity != null && await CanReusePermissionIdentity(plan, identity))
        {
            Message = "Identity '" + identity.Alias + "' already has the required permissions. Ready to send; no database update or login needed.";
            return;
        }

        plan = await ResolvePreparation(plan);
        PreparationWindow preparationWindow = new PreparationWindow(plan, true)
        {
            Owner = PreparationOwner()
        };
        // Cancelling or closing the dialog leaves all state unchanged.
        if (preparationWindow.ShowDialog() != true)
        {
            return;
        }

        plan = preparationWindow.Plan;
        Preparations.Validate(plan);
        // An API plan that needs a fresh login may not capture or update through the case's own
        // identity.
        if (plan.Kind == PreparationKind.ApiValue && plan.RequireFreshLogin && (plan.CaptureRequest.IdentityRef == selectedCase.IdentityRef || plan.UpdateRequest.IdentityRef == selectedCase.IdentityRef))
        {
            throw new InvalidOperationException("Use a separate administrator identity for API preparation so it can restore permissions after the test identity signs in again. Database preparation can use the same test identity.");
        }

        Busy = true;
        try
        {
            // The token is taken before restoring so its hash can go into the recovery record. A
            // missing identity gives an empty string.
            string previousToken = Identities.FirstOrDefault(i => i.Alias == selectedCase.IdentityRef)?.Secret ?? "";
            // Earlier pending preparations are undone before a new one is applied.
            await RestorePreparationsAsync();
            if (run == null)
            {
                run = await coordinator.StartAsync(CurrentPackage(), BaseUrl);
            }

            // Only database plans get a connection fingerprint. An unknown connection alias hashes
            // an empty string.
            string fingerprint = plan.Kind == PreparationKind.DatabaseValue ? TokenHash(Database.Connections.SingleOrDefault(c => c.Alias == plan.ConnectionRef)?.ConnectionString ?? "") : "";
            PreparationRecovery recovery = new PreparationRecovery
            {
                RunId = run.Id,
                PackageId = package.Id,
                CaseId = selectedCase.Baseline.Id,
                BaseUrl = BaseUrl,
                IdentityRef = selectedCase.IdentityRef,
                PreviousTokenHash = TokenHash(previousToken),
                ConnectionFingerprint = fingerprint,
                Plan = plan
            };
            IPreparationTarget target = Target(recovery);
            // The current value is read before any write and kept in the record so Restore changes
            // can put it back.
            recovery = recovery with { OriginalJson = await target.ReadAsync(plan, default) };
            // The record is stored and audited before applying, so it survives if the write fails
            // partway.
            preparations.Add(recovery);
            await AuditPreparation(recovery);
            try
            {
                await Preparations.ApplyAsync(recovery, target, PersistPreparations, default);
            }
            catch
            {
                // A failed apply is audited with the record's latest state, then rethrown.
                await AuditPreparation(recovery);
                throw;
            }

            // After a successful apply the prepared login is invalidated and a final audit entry
            // is written.
            await InvalidatePreparedLogin(recovery);
            await AuditPreparation(recovery);
            Message = plan.RequireFreshLogin ? "Preparation applied. Sign in again using the same named identity, then send the request." : "Preparation applied and verified. Ready to send.";
        }
        catch
        {
            // Any failure, including ones before the record exists, reports this message and
            // rethrows.
            Message = "Preparation did not complete. Review pending changes and use Restore changes; a recovery record is retained if a write may have occurred.";
            throw;
        }
        finally
        {
            // Busy, the preparation status and command states are reset on every path.
            Busy = false;
            Changed(nameof(PreparationStatus));
            RefreshCommands();
        }
    }

    private async Task RestoreDraftAsync()
    {
        Busy = true;
        // Set before loading. Only the no-draft path clears it here.
        draftRecoveryBlocked = true;
        try
        {
            WorkspaceDraft? draft = await store.LoadDraftAsync();
            if (draft == null)
            {
                draftRecoveryBlocked = false;
                Message = "No saved draft yet. Edits are saved locally while you work.";
                return;
            }

            // Only version 1 drafts are accepted.
            if (draft.Version != 1)
            {
                throw new InvalidDataException("This draft version is not supported.");
            }

            // Both case lists must be the same size, and every edited case id must exist in the
            // baseline.
            if (draft.Baseline.Cases.Count != draft.Edited.Cases.Count || draft.Edited.Cases.Any(c => !draft.Baseline.Cases.Any(b => b.Id == c.Id)))
            {
                throw new InvalidDataException("Draft case references are inconsistent.");
            }

            TestRun? run = null;
            if (draft.RunId != null)
            {
                // The resumed run's case ids must match the edited cases in the same order.
                run = await coordinator.ResumeAsync(draft.RunId) ?? throw new InvalidDataException("The draft's recorded run is missing.");
                if (!run.Package.Cases.Select(c => c.Id).SequenceEqual(draft.Edited.Cases.Select(c => c.Id)))
                {
                    throw new InvalidDataException("The run has changed since this draft was saved. Open it from Saved runs instead.");
                }
            }

            // The baseline is loaded first. The package keeps the edited settings but the baseline
            // cases, and edited case content is applied per editor below.
            LoadPackage(draft.Baseline);
            sourcePackageFileName = draft.SourcePackageFileName;
            package = draft.Edited with
            {
                Cases = draft.Baseline.Cases
            };
            this.run = run;
            BaseUrl = draft.Edited.BaseUrl;
            Database.LoadQueries(draft.Edited.Queries);
            if (draft.QueryDraft != null)
            {
                Database.RestoreQueryDraft(draft.QueryDraft);
            }

            foreach (CaseEditor editor in Cases)
            {
                // Single throws if an editor has no matching edited case.
                editor.RestoreDraft(draft.Edited.Cases.Single(d => d.Id == editor.Baseline.Id));
                editor.Status = CaseStatus(run?.Attempts.LastOrDefault(a => a.CaseId == editor.Baseline.Id));
            }

            IncludeReferencedIdentities();
            // Clearing first makes the setter run from no selection. If the saved id is not found,
            // the first case is used.
            SelectedCase = null;
            SelectedCase = Cases.FirstOrDefault(c => c.Baseline.Id == draft.SelectedCaseId) ?? Cases.FirstOrDefault();
            UpdateSwaggerUrlFromPackage();
            // The restored state becomes the last saved draft, so it does not count as unsaved
            // work.
            lastDraft = PackageJson.Write(CaptureDraft().Snapshot());
            MarkWorkSaved();
            NotifyRun();
            LoadAttempts();
            Message = Cases.Any(c => c.FixtureRequired) ? "Draft restored. Re-enter credentials and select required database fixtures before sending. Optional fixtures can be skipped when using manual values. No requests were replayed." : "Draft restored. Sign in or load saved credentials before sending authenticated requests. No requests were replayed.";
        }
        finally
        {
            Busy = false;
        }
    }
}
