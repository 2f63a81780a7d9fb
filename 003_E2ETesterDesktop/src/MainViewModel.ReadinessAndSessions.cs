/*
 * Works out the readiness banner for the selected case and identity, formats response bodies for
 * display, and keeps signed-in sessions remembered per API origin. RefreshReadiness runs its
 * checks in a fixed order: authentication, then busy, finished-run and no-selection exits, then
 * preparations, run prerequisites, fixtures, the case's preparation plan, applicability and
 * database verification. Each check adds a note, and only the first blocking check sets the
 * headline and action. Publish copies the outcome into backing fields and raises change
 * notifications. RestoreRememberedSessions clears secrets that belong to another origin before
 * loading saved entries, and RememberIdentity replaces the saved entry for an origin and alias.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using E2ETester.Application;
using E2ETester.Core;
using E2ETester.Infrastructure;

namespace E2ETester.Desktop;

public sealed partial class MainViewModel : Observable, IDisposable
{
    /// <summary>
    /// Builds the banner in local variables and publishes it once at the end. The check order
    /// decides which problem becomes the headline. For example, an expired token blocks first, so a
    /// missing fixture found later only appears in the detail notes.
    /// </summary>
    private void RefreshReadiness()
    {
        // Without a database nothing is published, so the previous banner stays on screen.
        if (Database is null)
        {
            return;
        }
        var notes = new List<string>();
        var state = "Ready";
        string? first = null;
        string? label = null;
        string? blockingCase = null;
        System.Windows.Input.ICommand? action = null;
        var databaseProblem = false;
        var editor = SelectedCase;
        var identity = SelectedIdentity;
        ObserveIdentity(identity);
        string? authLabel = null;
        System.Windows.Input.ICommand? authCommand = null;
        var authPrimary = false;

        // The auth button chosen here is still published by the busy, finished-run and no-case
        // exits below. Any Block recorded here is dropped by those exits, because they publish a
        // fixed "Info" state.
        if (identity is null || !identity.IsConfigurable)
        {
            notes.Add("No authentication");
        }
        else if (identity.BrowserSession is { } browser)
        {
            if (browser.RequiresLogin)
            {
                Block($"Needs: browser sign-in for '{identity.Alias}'", "Sign in with browser", LoginBrowser);
                authLabel = "Sign in with browser";
                authCommand = LoginBrowser;
                authPrimary = true;
            }
            else
            {
                notes.Add($"Signed in as {browser.Identity.DisplayName} · expires {browser.Identity.ExpiresAt:HH:mm} UTC");
                authLabel = "Forget login";
                authCommand = ForgetLogin;
            }
        }
        else if (identity.Secret.Length == 0)
        {
            // Non-bearer identities without a secret get no action button; the token has to be
            // typed under Auth.
            if (identity.Kind != AuthKind.Bearer)
            {
                Block($"Needs: a token for '{identity.Alias}' · enter it under Auth");
            }
            else
            {
                Block($"Needs: sign-in for '{identity.Alias}'", "Sign in with Swagger", OpenSwagger);
                authLabel = "Sign in with Swagger";
                authCommand = OpenSwagger;
                authPrimary = true;
            }
        }
        else if (identity.ExpiresAt is { } expiresAt && expiresAt <= DateTimeOffset.UtcNow)
        {
            // A token counts as expired once its expiry is at or before the current UTC time. An
            // identity with no expiry never reaches this branch.
            Block($"Token for '{identity.Alias}' has expired", "Sign in with Swagger", OpenSwagger);
            authLabel = "Sign in with Swagger";
            authCommand = OpenSwagger;
            authPrimary = true;
        }
        else
        {
            notes.Add(identity.ExpiresAt is { } statusExpiry ? $"Token for '{identity.Alias}' · expires {statusExpiry:HH:mm} UTC" : $"Token for '{identity.Alias}'");
            authLabel = "Sign in again";
            authCommand = OpenSwagger;
        }

        if (Busy)
        {
            Publish("Info", "Working…", null, null, null, new List<string> { "Working…" }, authLabel, authCommand, authPrimary);
            return;
        }
        // Once the run has finished, only the playground may keep sending; a normal run needs a
        // new run first.
        if (run?.FinishedAt is not null && !IsPlayground)
        {
            Publish("Info", "Run finished · start a new run to send more requests", "New run", NewRun, null,
                new List<string> { "Run finished · start a new run to send more requests" }, authLabel, authCommand, authPrimary);
            return;
        }
        if (editor is null)
        {
            Publish("Info", "Select a case", null, null, null, new List<string> { "Select a case" }, authLabel, authCommand, authPrimary);
            return;
        }
        // Preparation checks go from most to least severe. An unreadable recovery, a pending
        // preparation, or one belonging to another case or run blocks; prepared changes that are
        // only unrestored add a note.
        if (preparationRecoveryUnreadable)
        {
            Block(PreparationStatus);
        }
        else if (preparations.Any(p => p.Status == "pending"))
        {
            Block("Needs: Restore changes · a preparation is still pending", "Restore changes", RestorePreparation);
        }
        else if (PreparationOutOfScope())
        {
            Block("Needs: Restore changes · prepared changes belong to another case or run", "Restore changes", RestorePreparation);
        }
        else if (preparations.Any(p => p.Status != "restored"))
        {
            notes.Add("Prepared changes active · restore before finishing");
        }
        // With no identity, a placeholder session with alias "none" and an "Authorization" header
        // is passed, so the prerequisite checks still receive a source.
        var source = identity?.Session ?? new IdentitySession("none", default, "", "Authorization", "", null);
        try
        {
            // Prerequisites gets the baselines of all cases, the current run's attempts (empty
            // when there is no run) and the RunAnyway flag. preparationConfirmed is passed as true
            // because preparation is checked separately further down.
            var blockers = RunCoordinator.Prerequisites(Cases.Select(c => c.ExecutionBaseline()).ToList(),
                run?.Attempts ?? new List<Attempt>(), editor.ExecutionBaseline(), editor.IdentityRef, source,
                editor.Fixture, Database.Queries.ToList(), preparationConfirmed: true, RunAnyway);
            foreach (var blocker in blockers)
            {
                // A title is only needed for step prerequisites. It falls back from the case title
                // to the case id, then to "an earlier case".
                var blockingTitle = blocker.Code switch
                {
                    "sign-in-step" or "remote-ip-step" => Cases.FirstOrDefault(c => c.Baseline.Id == blocker.CaseId)?.Title ?? blocker.CaseId ?? "an earlier case",
                    "fixture-required" or "fixture-stale" => null,
                    "token-missing" => null,
                    _ => null
                };
                if (blocker.Code is "fixture-required" or "fixture-stale")
                {
                    // Setting databaseProblem stops the fixture check below from adding the same
                    // "database fixture row" note a second time.
                    databaseProblem = true;
                    Block("Needs: a database fixture row", "Select fixture…", OpenDatabase);
                }
                else if (blocker.Code == "token-missing")
                {
                    Block(blocker.Message, "Sign in with Swagger", OpenSwagger);
                }
                else if (blocker.Code is "sign-in-step" or "remote-ip-step")
                {
                    // The blocking case id is stored so that the "Go to that case" command knows
                    // which case to select.
                    Block($"Needs: '{blockingTitle}' to pass first", "Go to that case", SelectBlockingCase, blocker.CaseId);
                }
                else
                {
                    Block(blocker.Message);
                }
            }
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from the prerequisite check becomes a blocking note
            // instead of leaving the method.
            Block(ex.Message);
        }
        // A fixture is assumed needed for any HTTP step without one. If the case does not flag
        // FixtureRequired, this is narrowed to whether the built request actually binds fixture
        // values, and a request that cannot be built counts as not needing one. For example, an
        // HTTP case with no fixture, the flag false and no fixture bindings ends with false and no
        // block.
        var fixtureRequired = editor.Fixture is null && editor.Baseline.Kind == TestStepKind.Http;
        if (!databaseProblem && fixtureRequired && !editor.FixtureRequired)
        {
            try { fixtureRequired = ValueBindings.RequiresFixture(editor.Request(source.Alias)); } catch (InvalidOperationException) { fixtureRequired = false; }
        }
        if (!databaseProblem && fixtureRequired)
        {
            Block("Needs: a database fixture row", "Select fixture…", OpenDatabase);
        }
        var preparationPlan = editor.Baseline.Preparation;
        if (preparationPlan is not null)
        {
            if (PermissionIdentity.IsPermissionPlan(preparationPlan))
            {
                try
                {
                    // The async resolution is waited on synchronously, because RefreshReadiness
                    // itself is synchronous.
                    var resolved = IdentityBindings.ResolveAsync(preparationPlan, ResolveSetupIdentity).GetAwaiter().GetResult();
                    // The expiry passed in comes from the browser session when there is one, and
                    // otherwise from the token.
                    if (identity is not null && PermissionIdentity.Matches(resolved, source, identity.BrowserSession?.Identity.ExpiresAt ?? identity.ExpiresAt))
                    {
                        notes.Add($"Permissions ready · {resolved.JwtClaim} = {resolved.ValueJson}");
                    }
                    else
                    {
                        // The resolved claim and value are shown so the user knows which JWT
                        // content Prepare must produce.
                        Block($"Needs: a JWT with {resolved.JwtClaim} = {resolved.ValueJson} · Prepare, then sign in again", "Prepare…", PrepareCase);
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or InvalidDataException)
                {
                    Block($"Preparation: {ex.Message}", "Prepare…", PrepareCase);
                }
            }
            else
            {
                // Plans that are not permission plans need the most recent applied preparation for
                // this exact case.
                var active = preparations.LastOrDefault(p => p.Status == "applied" && p.CaseId == editor.Baseline.Id);
                if (active is null)
                {
                    Block("Needs: Prepare before sending this case", "Prepare…", PrepareCase);
                }
                else if (PackageJson.Write(preparationPlan with { ValueJson = active.Plan.ValueJson }) != PackageJson.Write(active.Plan))
                {
                    Block("Preparation configuration changed · Restore changes, then Prepare again", "Restore changes", RestorePreparation);
                }
                else
                {
                    try
                    {
                        // An InvalidOperationException from CheckPreparedIdentity is treated as a
                        // session problem and offers Swagger sign-in.
                        CheckPreparedIdentity(active, source);
                        notes.Add("Preparation applied");
                    }
                    catch (InvalidOperationException ex)
                    {
                        Block(ex.Message, "Sign in with Swagger", OpenSwagger);
                    }
                }
            }
        }
        else
        {
            notes.Add("No preparation needed");
        }
        if (editor.Baseline.AppliesWhen is { Count: > 0 } conditions)
        {
            // RunAnyway skips the applicability check entirely and only leaves a note.
            if (RunAnyway)
            {
                notes.Add("Run anyway · applicability and prerequisites bypassed for this request");
            }
            else if (conditions.All(c => c.IdentityRef == source.Alias))
            {
                var mismatches = IdentityBindings.ApplicabilityAsync(editor.Baseline, ResolveSetupIdentity).GetAwaiter().GetResult();
                if (mismatches.Count > 0)
                {
                    Block($"May not apply to this tester: {mismatches[0]} Tick Run anyway to override.");
                }
                else
                {
                    notes.Add("Applies to this tester");
                }
            }
            else
            {
                notes.Add("Applicability is checked at send");
            }
        }
        else if (RunAnyway)
        {
            notes.Add("Run anyway · prerequisites bypassed for this request");
        }
        // A selected attempt with declared database checks but no recorded evidence
        if (SelectedAttempt is { DatabasePlans.Count: > 0 } selectedAttempt && selectedAttempt.DatabaseEvidence?.Count == 0
            && (VerifyDatabase?.CanExecute(null) ?? false))
        {
            // Suggest does not change the state. Its action only fills the button slot when no
            // earlier Block supplied a label, including a block that had no action of its own.
            Suggest("Database checks not verified yet · the result stays INCONCLUSIVE until you verify",
                "Verify database", VerifyDatabase);
        }
        var ready = editor.Baseline.Kind == TestStepKind.SwaggerAuthentication ? "ready to complete the sign-in step" : "ready to send";
        // The state here is only ever "Ready" or "Blocked". For "Ready", notes such as ["No
        // authentication", "No preparation needed"] give "No authentication · No preparation
        // needed · ready to send".
        var text = state switch
        {
            "Blocked" => first!,
            "Info" => string.Join(" · ", notes),
            _ => string.Join(" · ", notes.Append(ready))
        };
        Publish(state, text, label, action, blockingCase, notes, authLabel, authCommand, authPrimary);

        // Every message goes into the detail notes. Only the first call sets the state, headline,
        // action and blocking case; later calls return after adding their note.
        void Block(string message, string? actionLabel = null, System.Windows.Input.ICommand? command = null, string? caseId = null)
        {
            notes.Add(message);
            if (state == "Blocked")
            {
                return;
            }
            state = "Blocked";
            first = message;
            label = actionLabel;
            action = command;
            blockingCase = caseId;
        }

        // Adds a non-blocking note and offers its action only if no action label has been set yet.
        void Suggest(string message, string actionLabel, System.Windows.Input.ICommand command)
        {
            notes.Add(message);
            if (label is null)
            {
                label = actionLabel;
                action = command;
            }
        }
    }

    /// <summary>
    /// Writes the backing fields directly and then raises Changed for each public property,
    /// including the derived Has… flags. The detail text joins the notes with newlines, while the
    /// headline uses " · ".
    /// </summary>
    private void Publish(string state, string text, string? label, System.Windows.Input.ICommand? action,
        string? blockingCase, IEnumerable<string> notes, string? authLabel,
        System.Windows.Input.ICommand? auth, bool authPrimary)
    {
        readinessState = state;
        readinessText = text;
        readinessActionLabel = label;
        readinessAction = action;
        blockingCaseId = blockingCase;
        readinessDetail = string.Join("\n", notes);
        authActionLabel = authLabel;
        authAction = auth;
        authActionIsPrimary = authPrimary;
        // Refreshed after blockingCaseId changes, so the select-blocking-case command sees the new
        // value.
        selectBlockingCase?.Refresh();
        foreach (var name in new[] { nameof(ReadinessText), nameof(ReadinessState), nameof(ReadinessDetail), nameof(ReadinessActionLabel), nameof(ReadinessAction), nameof(HasReadinessAction), nameof(AuthActionLabel), nameof(AuthAction), nameof(HasAuthAction), nameof(AuthActionIsPrimary) })
        {
            Changed(name);
        }
    }

    public bool PrettyPrintResponse
    {
        get => prettyPrintResponse;
        set
        {
            // ResponseText depends on this flag, so it is re-announced only when the value
            // actually changes.
            if (Set(ref prettyPrintResponse, value))
            {
                Changed(nameof(ResponseText));
            }
        }
    }

    public bool WrapResponse
    {
        get => wrapResponse;
        set => Set(ref wrapResponse, value);
    }

    /// <summary>
    /// Returns the body unchanged when pretty printing is off, when the body is base64 or when it
    /// is not valid JSON. Otherwise it re-serializes the body with indentation.
    /// </summary>
    private string DisplayResponseBody(ResponseSnapshot response)
    {
        if (!PrettyPrintResponse || response.BodyEncoding == "base64")
        {
            return response.Body;
        }
        try
        {
            using var document = JsonDocument.Parse(response.Body);
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                // The writer is disposed before the stream is read, which flushes it; reading
                // inside the using block could return incomplete output.
                document.WriteTo(writer);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }
        catch (JsonException)
        {
            return response.Body;
        }
    }

    internal Func<bool>? RunAnywayConfirmation { get; set; }
    /// <summary>
    /// When set, this delegate is used instead of the modal dialog to supply the missing binding
    /// values.
    /// </summary>
    internal Func<IReadOnlyList<string>, Dictionary<string, JsonElement>?>? ManualBindingInput { get; set; }

    /// <summary>
    /// Collects the binding expressions of the request's distinct dependencies and keeps those that
    /// fail to resolve against the run and the default sources. If none fail, the request is
    /// returned unchanged. Otherwise the user supplies values: null means cancelled and returns
    /// null after setting a message, and a missing key throws.
    /// </summary>
    private RequestDefinition? ResolveRunAnywayRequest(RequestDefinition request)
    {
        var sources = GuidedActionBindings.Defaults(request, run);
        var required = ValueBindings.Dependencies(request).Distinct().SelectMany(id => ValueBindings.CaseExpressions(request, id)).Distinct().Where(expression =>
        {
            try { ValueBindings.Resolve(expression, null, null, run, null, sources); return false; }
            catch (InvalidOperationException) { return true; }
        }).ToList();
        if (required.Count == 0)
        {
            return request;
        }
        var values = ManualBindingInput is not null ? ManualBindingInput(required) : AskForBindingValues(required);
        if (values is null)
        {
            Message = "Request cancelled. No API request was sent.";
            return null;
        }
        foreach (var expression in required)
        {
            if (!values.ContainsKey(expression))
            {
                throw new InvalidOperationException("Enter a value for " + expression);
            }
        }
        return ValueBindings.Request(request, SelectedCase?.Fixture, run, sources, values);
    }

    /// <summary>
    /// Builds a WPF dialog with one text box per expression. It returns the parsed values only when
    /// the continue button sets DialogResult to true, and null on cancel or close.
    /// </summary>
    private Dictionary<string, JsonElement>? AskForBindingValues(IReadOnlyList<string> expressions)
    {
        var dialog = new System.Windows.Window
        {
            Title = "Run anyway · supply missing values", Width = 620, Height = 460,
            Owner = PreparationOwner(), WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
        };
        var layout = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(20) };
        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        // Docking the buttons at the bottom before adding the scroll viewer lets the scroll viewer
        // fill the remaining space.
        System.Windows.Controls.DockPanel.SetDock(buttons, System.Windows.Controls.Dock.Bottom);
        layout.Children.Add(buttons);
        var content = new System.Windows.Controls.StackPanel();
        layout.Children.Add(new System.Windows.Controls.ScrollViewer { Content = content, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto });
        content.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "These values are unavailable from saved responses. Enter the verified values to send this request without running the source cases. Numbers, true/false and null are treated as JSON; quote numeric-looking IDs to keep them as strings.",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 0, 0, 16)
        });
        var fields = new Dictionary<string, System.Windows.Controls.TextBox>();
        foreach (var expression in expressions)
        {
            content.Children.Add(new System.Windows.Controls.TextBlock { Text = expression, TextWrapping = System.Windows.TextWrapping.Wrap });
            var box = new System.Windows.Controls.TextBox { Margin = new System.Windows.Thickness(0, 6, 0, 16) };
            fields.Add(expression, box);
            content.Children.Add(box);
        }
        Dictionary<string, JsonElement>? result = null;
        var cancel = new System.Windows.Controls.Button { Content = "Cancel", IsCancel = true };
        cancel.Click += (_, _) => dialog.Close();
        var continueButton = new System.Windows.Controls.Button { Content = "Use values and send", Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("Primary") };
        continueButton.Click += (_, _) =>
        {
            // Blank fields are rejected. An empty string has to be entered as a quoted "" so that
            // it passes JsonLiteral as JSON.
            if (fields.Any(pair => string.IsNullOrWhiteSpace(pair.Value.Text)))
            {
                System.Windows.MessageBox.Show(dialog, "Enter each value. Use \"\" for an empty string.");
                return;
            }
            // Each field's text is converted with JsonLiteral and stored under its expression as
            // the key.
            result = fields.ToDictionary(pair => pair.Key, pair => JsonLiteral(pair.Value.Text));
            dialog.DialogResult = true;
        };
        buttons.Children.Add(cancel); buttons.Children.Add(continueButton);
        dialog.Content = layout;
        return dialog.ShowDialog() == true ? result : null;
    }

    /// <summary>
    /// Clears the secret of every identity whose expiry has passed. It also removes expired
    /// snapshot identities that have no uses and are not selected. ToList takes a copy first,
    /// because Identities is changed inside the loop.
    /// </summary>
    internal void PruneExpiredIdentities()
    {
        foreach (var identity in Identities.Where(i => i.Secret.Length > 0 && i.ExpiresAt is { } exp && exp <= DateTimeOffset.UtcNow).ToList())
        {
            identity.Secret = "";
            if (identity.IsSnapshot && IdentityUses(identity) == 0 && identity != SelectedIdentity)
            {
                Identities.Remove(identity);
            }
        }
        rememberedSessions?.Update(_ => { });
    }

    private void RestoreRememberedSessions()
    {
        if (rememberedSessions is null || !Uri.TryCreate(BaseUrl, UriKind.Absolute, out var api))
        {
            return;
        }
        var origin = api.GetLeftPart(UriPartial.Authority);
        // Clears secrets first that were not loaded for this origin. This keeps a session from
        // another address from being reused once BaseUrl changes.
        foreach (var stale in Identities.Where(i => i.RememberedOrigin != origin))
        {
            stale.Secret = "";
            stale.RememberedOrigin = null;
        }
        try
        {
            PruneExpiredIdentities();
            // Pruning runs before saved entries are loaded, so expired secrets already in memory
            // are cleared first.
            foreach (var saved in rememberedSessions.Read().Where(s => s.Origin == origin))
            {
                // A missing alias gets a new identity. The browser profile key is always copied,
                // but credentials are only filled into identities with no secret and no browser
                // session, so a live session is not overwritten. A saved entry without CapturedAt
                // gets the current time.
                var target = Identities.FirstOrDefault(i => i.Alias == saved.Alias) ?? AddIdentity(saved.Alias);
                target.BrowserProfileKey = saved.BrowserProfileKey;
                if (target.Secret.Length == 0 && target.BrowserSession is null)
                {
                    target.Kind = saved.Kind;
                    target.Secret = saved.Secret;
                    target.HeaderName = saved.HeaderName;
                    target.Prefix = saved.Prefix;
                    target.RememberedOrigin = origin;
                    target.CapturedAt = saved.CapturedAt ?? DateTimeOffset.UtcNow;
                    target.ExpiresAt = saved.ExpiresAt;
                    target.IsSnapshot = saved.IsSnapshot;
                }
            }
            Changed(nameof(SelectedIdentity));
        }
        catch
        {
            Message = "Saved sessions could not be read. Sign in again; existing session files have been kept.";
        }
    }

    /// <summary>
    /// Non-browser identities are remembered directly. Browser identities that need login or have
    /// expired are skipped; otherwise a detached snapshot holding the session's secret is saved,
    /// because RememberIdentity ignores identities that have a BrowserSession.
    /// </summary>
    private async Task RememberBrowserIdentityAsync(IdentityEditor identity)
    {
        if (identity.BrowserSession is not { } browser)
        {
            RememberIdentity(identity);
            return;
        }
        if (browser.RequiresLogin || browser.Identity.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            return;
        }
        var session = await browser.GetIdentityAsync(identity.Alias);
        var snapshot = new IdentityEditor
        {
            Alias = identity.Alias, Kind = session.Kind, Secret = session.Secret,
            BrowserProfileKey = identity.BrowserProfileKey, ExpiresAt = browser.Identity.ExpiresAt
        };
        RememberIdentity(snapshot);
    }

    internal void RememberIdentity(IdentityEditor identity)
    {
        // Nothing is stored without a session store, for identities that are not configurable, or
        // for browser-backed identities.
        if (rememberedSessions is null || !identity.IsConfigurable || identity.BrowserSession is not null)
        {
            return;
        }
        var origin = RememberedSessions.Origin(BaseUrl);
        rememberedSessions.Update(entries =>
        {
            // Any earlier entry for the same origin and alias is removed first, so each pair has
            // at most one saved entry.
            entries.RemoveAll(saved => saved.Origin == origin && saved.Alias == identity.Alias);
            entries.Add(new RememberedIdentity(origin, identity.Alias, identity.BrowserProfileKey, identity.Kind,
                identity.Secret, identity.HeaderName, identity.Prefix, identity.CapturedAt, identity.ExpiresAt, identity.IsSnapshot));
        });
        // Recording the origin keeps RestoreRememberedSessions from clearing this secret as stale.
        identity.RememberedOrigin = origin;
    }
    public AsyncCommand ReviewTesterSetup
    {
        get;
        private set;
    } = null!;
    /// <summary>
    /// A missing alias throws with a sign-in message. A duplicate alias also throws, because
    /// SingleOrDefault throws InvalidOperationException when more than one identity matches.
    /// </summary>
    internal Task<IdentitySession> ResolveSetupIdentity(string alias) =>
        (Identities.SingleOrDefault(i => i.Alias == alias)
            ?? throw new InvalidOperationException($"Sign in as source identity '{alias}' before reviewing tester setup."))
        .ResolveAsync(default);
    /// <summary>
    /// Resolves a preparation plan using the setup identities above, so the same alias rules and
    /// errors apply.
    /// </summary>
    internal Task<PreparationPlan> ResolvePreparation(PreparationPlan plan) => IdentityBindings.ResolveAsync(plan, ResolveSetupIdentity);
}
