/*
 * Holds the editable state of one test case and of one authentication identity for the desktop
 * editor. CaseEditor copies a TestCase into bindable properties and collections, can swap in
 * request values resolved from a selected database fixture row, and rebuilds a TestCase or
 * RequestDefinition from whatever the user has edited. When a fixture was applied, Definition
 * turns values the user left unchanged back into the baseline template values before saving.
 * IdentityEditor keeps a token or browser session per alias; changing the secret or kind
 * recomputes the expiry and drops the browser session. ResolveAsync or PrepareSessionAsync turns
 * the identity into an IdentitySession before sending.
 */
using E2ETester.Application;
using E2ETester.Core;
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

namespace E2ETester.Desktop;

/// <summary>
/// Baseline is taken once from the constructor argument and stays the reference point: RestoreDraft
/// pairs fields with it, and ApplyFixture and Definition resolve from and restore to its request.
/// </summary>
public sealed class CaseEditor(TestCase definition) : Observable
{
    /// <summary>
    /// Request produced by the last ApplyFixture, or null if none was applied; BodyChanged,
    /// OriginalBody and Definition compare against it in place of Baseline.Request.
    /// </summary>
    private RequestDefinition? resolvedOriginal;
    public TestCase Baseline { get; } = PackageJson.Clone(definition);
    public bool IsHttpStep => Baseline.Kind == TestStepKind.Http;
    /// <summary>
    /// Field editors built here get null as their second argument, while RestoreDraft passes the
    /// baseline field with the same Id.
    /// </summary>
    public ObservableCollection<FieldEditor> Query { get; } = new(definition.Request.Query.Select(f => new FieldEditor(f, null)));
    public ObservableCollection<FieldEditor> Headers { get; } = new(definition.Request.Headers.Select(f => new FieldEditor(f, null)));
    public ObservableCollection<Assertion> Checks { get; } = new(PackageJson.Clone(definition.Assertions));
    public ObservableCollection<DatabaseCheck> DatabaseChecks { get; } = new(PackageJson.Clone(definition.DatabaseChecks));
    public bool FixtureRequired { get; set { if (Set(ref field, value)) Changed(nameof(FixtureLabel)); } } = definition.FixtureRequired;
    /// <summary>
    /// A null value is stored as "", and any change drops the selected Fixture, because a row
    /// picked for the previous query no longer applies.
    /// </summary>
    public string FixtureQueryId { get; set { if (Set(ref field, value ?? "")) { Fixture = null; Changed(nameof(FixtureLabel)); } } } = definition.FixtureQueryId;
    public FixtureSelection? Fixture { get; private set; }
    /// <summary>
    /// Three cases: no query id, a query id without a selected row (wording depends on
    /// FixtureRequired), or a selected row shown one-based, so RowIndex 0 reads "Fixture row 1".
    /// </summary>
    public string FixtureLabel => FixtureQueryId.Length == 0 ? "No database fixture required" : Fixture is null ? FixtureRequired ? "A database fixture is required" : "Optional fixture · send with manual values or select a row" : $"Fixture row {Fixture.RowIndex + 1} · captured {Fixture.Evidence.Result.StartedAt:HH:mm:ss} UTC";
    public string? IdentityRef { get; set; } = definition.Request.IdentityRef;
    public string? HttpVersion { get; set; } = definition.Request.HttpVersion;
    public string ProxyUrl { get; set; } = definition.Request.ProxyUrl;
    public string ClientCertificateThumbprint { get; set; } = definition.Request.ClientCertificateThumbprint;
    public int MaxRedirects { get; set; } = definition.Request.MaxRedirects;
    public string Title { get; set => Set(ref field, value); } = definition.Title;
    public string Instructions { get; set { if (Set(ref field, value)) { Changed(nameof(HasInstructions)); Changed(nameof(InstructionsSummary)); } } } = definition.Instructions;
    public bool HasInstructions => !string.IsNullOrWhiteSpace(Instructions);
    public string InstructionsSummary
    {
        get
        {
            if (!HasInstructions) return "No instructions for this case";
            // Only the first line is shown, with CR and spaces trimmed for CRLF text; e.g. "  Log
            // in\r\nThen check" gives "Log in".
            var first = Instructions.Trim().Split('\n')[0].Trim('\r', ' ');
            // Lines over 100 characters are cut to 100, trailing spaces removed, then an ellipsis
            // added.
            return first.Length > 100 ? first[..100].TrimEnd() + "…" : first;
        }
    }
    public string Method { get; set => Set(ref field, value); } = definition.Request.Method;
    public string Url { get; set => Set(ref field, value); } = definition.Request.Url;
    /// <summary>
    /// BodyChanged is notified on every assignment, even when Set reports no change.
    /// </summary>
    public string Body { get; set { Set(ref field, value); Changed(nameof(BodyChanged)); } } = definition.Request.Body;
    public string ContentType { get; set => Set(ref field, value); } = definition.Request.ContentType;
    public bool SendBody { get; set => Set(ref field, value); } = definition.Request.SendBody;
    public bool BodySensitive { get; set => Set(ref field, value); } = definition.Request.BodySensitive;
    public int TimeoutSeconds { get; set => Set(ref field, value); } = definition.Request.TimeoutSeconds;
    /// <summary>
    /// Status is a " · "-separated string; Outcome derives the result category from it.
    /// </summary>
    public string Status { get; set { if (Set(ref field, value)) Changed(nameof(Outcome)); } } = "NOT RUN";
    public string Outcome
    {
        get
        {
            // Example: "FAIL · MANUAL: PASS" gives "Pass"; adding " · REVIEW AGAIN" ignores the
            // manual verdict and gives "Fail"; "NOT RUN" or any unknown first segment gives
            // "NotRun".
            var p = Status.Split(" · ");
            var manual = p.FirstOrDefault(x => x.StartsWith("MANUAL: ", StringComparison.Ordinal));
            return (manual is not null && !p.Contains("REVIEW AGAIN") ? manual["MANUAL: ".Length..] : p[0]) switch
            {
                "PASS" => "Pass", "FAIL" => "Fail", "INCONCLUSIVE" => "Inconclusive", _ => "NotRun"
            };
        }
    }
    public bool IsVariation => Baseline.ParentId is not null;
    /// <summary>
    /// After a fixture is applied the comparison is against the resolved body, so a body that still
    /// equals the row-substituted value counts as unchanged.
    /// </summary>
    public bool BodyChanged => Body != (resolvedOriginal ?? Baseline.Request).Body;
    public string OriginalBody => (resolvedOriginal ?? Baseline.Request).Body;

    /// <summary>
    /// Resolves from the baseline template, not the current edits, so earlier edits to method, URL,
    /// body, content type, send flag, query and headers are replaced; BodyKind, parts, timeout and
    /// the other settings are kept.
    /// </summary>
    public void ApplyFixture(FixtureSelection selection)
    {
        var resolved = ValueBindings.Request(Baseline.Request, selection);
        Fixture = PackageJson.Clone(selection);
        // Set before Body is assigned so the Body setter's BodyChanged notification already
        // compares against the new resolved body.
        resolvedOriginal = resolved;
        Method = resolved.Method;
        Url = resolved.Url;
        Body = resolved.Body;
        ContentType = resolved.ContentType;
        SendBody = resolved.SendBody;
        Query.Clear();
        foreach (var field in resolved.Query) Query.Add(new(field, null));
        Headers.Clear();
        foreach (var field in resolved.Headers) Headers.Add(new(field, null));
        Changed(nameof(FixtureLabel)); Changed(nameof(BodyChanged)); Changed(nameof(OriginalBody));
    }

    /// <summary>
    /// Returns the baseline case with only the current fixture settings and database checks
    /// applied; the request, title and assertions stay as in Baseline.
    /// </summary>
    public TestCase ExecutionBaseline() => Baseline with
    {
        FixtureQueryId = FixtureQueryId,
        FixtureRequired = FixtureRequired,
        DatabaseChecks = PackageJson.Clone(DatabaseChecks.ToList())
    };

    /// <summary>
    /// Copies every editable value from the draft. Fixture and resolvedOriginal are not reset here,
    /// except that a changed FixtureQueryId clears Fixture through its setter.
    /// </summary>
    public void RestoreDraft(TestCase draft)
    {
        Title = draft.Title; Instructions = draft.Instructions; Method = draft.Request.Method; Url = draft.Request.Url;
        Body = draft.Request.Body; ContentType = draft.Request.ContentType; SendBody = draft.Request.SendBody;
        BodySensitive = draft.Request.BodySensitive; TimeoutSeconds = draft.Request.TimeoutSeconds;
        IdentityRef = draft.Request.IdentityRef;
        BodyKind = draft.Request.BodyKind; UseCookies = draft.Request.UseCookies;
        HttpVersion = draft.Request.HttpVersion; ProxyUrl = draft.Request.ProxyUrl;
        ClientCertificateThumbprint = draft.Request.ClientCertificateThumbprint;
        FollowRedirects = draft.Request.FollowRedirects; MaxRedirects = draft.Request.MaxRedirects;
        Parts.Clear();
        foreach (var part in draft.Request.Parts) Parts.Add(PackageJson.Clone(part));
        FixtureQueryId = draft.FixtureQueryId; FixtureRequired = draft.FixtureRequired;
        Query.Clear();
        // Each field is paired with the baseline field of the same Id; fields with no such Id get
        // null.
        foreach (var field in draft.Request.Query) Query.Add(new(field, Baseline.Request.Query.FirstOrDefault(f => f.Id == field.Id)));
        Headers.Clear();
        foreach (var field in draft.Request.Headers) Headers.Add(new(field, Baseline.Request.Headers.FirstOrDefault(f => f.Id == field.Id)));
        Checks.Clear();
        foreach (var check in draft.Assertions) Checks.Add(PackageJson.Clone(check));
        DatabaseChecks.Clear();
        foreach (var check in draft.DatabaseChecks) DatabaseChecks.Add(PackageJson.Clone(check));
    }
    /// <summary>
    /// Snapshot of the current editor values; the identity is taken from the argument, not from
    /// IdentityRef, and query and header values come from each editor's ValueModel.
    /// </summary>
    public RequestDefinition Request(string? identity) => new()
    {
        Method = Method, Url = Url, Body = Body, SendBody = SendBody, ContentType = ContentType,
        BodySensitive = BodySensitive, TimeoutSeconds = TimeoutSeconds, IdentityRef = identity,
        BodyKind = BodyKind,
        UseCookies = UseCookies, Parts = PackageJson.Clone(Parts.ToList()),
        HttpVersion = HttpVersion, ProxyUrl = ProxyUrl, ClientCertificateThumbprint = ClientCertificateThumbprint,
        FollowRedirects = FollowRedirects, MaxRedirects = MaxRedirects,
        Query = Query.Select(f => PackageJson.Clone(f.ValueModel)).ToList(),
        Headers = Headers.Select(f => PackageJson.Clone(f.ValueModel)).ToList()
    };

    public TestCase Definition(string? identity = null)
    {
        // With no argument the editor's own IdentityRef is used.
        var request = Request(identity ?? IdentityRef);
        // Values still equal to what the fixture resolved go back to the template so row data is
        // not saved into the case. Example: if the template URL resolved to U and the editor still
        // shows U, the template URL is saved; if the user changed it, the edit is kept.
        if (resolvedOriginal is not null)
        {
            if (request.Url == resolvedOriginal.Url) request.Url = Baseline.Request.Url;
            if (request.Body == resolvedOriginal.Body) request.Body = Baseline.Request.Body;
            // Query and header fields are matched by Id in the resolved and template lists; a
            // field is restored only if its value equals the resolved one and the template has
            // that Id, so fields added later keep their values.
            foreach (var selected in new[] {
                (Request: request.Query, Resolved: resolvedOriginal.Query, Template: Baseline.Request.Query),
                (Request: request.Headers, Resolved: resolvedOriginal.Headers, Template: Baseline.Request.Headers) })
            foreach (var field in selected.Request)
                if (selected.Resolved.FirstOrDefault(f => f.Id == field.Id)?.Value == field.Value && selected.Template.FirstOrDefault(f => f.Id == field.Id) is { } original)
                    field.Value = original.Value;
        }
        // Members not listed, such as Kind and ParentId, come unchanged from Baseline.
        return Baseline with
        {
            Title = Title, Instructions = Instructions, Request = request,
            Assertions = PackageJson.Clone(Checks.ToList()),
            FixtureQueryId = FixtureQueryId, FixtureRequired = FixtureRequired,
            DatabaseChecks = PackageJson.Clone(DatabaseChecks.ToList())
        };
    }
    public static RequestBodyKind[] BodyKinds { get; } = Enum.GetValues<RequestBodyKind>();
    public RequestBodyKind BodyKind { get => field; set { Set(ref field, value); Changed(nameof(BodyTabIndex)); } } = definition.Request.BodyKind;
    /// <summary>
    /// Form-encoded and multipart bodies use the second body tab (index 1); every other kind uses
    /// index 0.
    /// </summary>
    public int BodyTabIndex => BodyKind is RequestBodyKind.FormUrlEncoded or RequestBodyKind.Multipart ? 1 : 0;
    public bool UseCookies { get; set; } = definition.Request.UseCookies;
    public bool FollowRedirects { get; set; } = definition.Request.FollowRedirects;
    public ObservableCollection<BodyPart> Parts { get; } = new(PackageJson.Clone(definition.Request.Parts));
}

public sealed class IdentityEditor : Observable
{
    /// <summary>
    /// The alias "none" means no authentication: IsConfigurable is false and SessionDescription
    /// reads "No authentication".
    /// </summary>
    private string alias = "none";
    private string? browserProfileKey;
    public string Alias { get => alias; init => alias = value; }
    /// <summary>
    /// Falls back to the current alias until assigned.
    /// </summary>
    internal string BrowserProfileKey { get => browserProfileKey ?? Alias; set => browserProfileKey = value; }
    internal void Rename(string value)
    {
        // Rename pins the current alias as the key first, so renaming "admin" to "ops" leaves the
        // profile key "admin".
        browserProfileKey ??= Alias;
        Set(ref alias, value, nameof(Alias));
        Changed(nameof(IsConfigurable));
    }
    public bool IsConfigurable => Alias != "none";
    /// <summary>
    /// A kind change recomputes ExpiresAt from the existing secret and capture time and drops any
    /// browser session.
    /// </summary>
    public AuthKind Kind { get=>kind; set { if (Set(ref kind, value)) { ExpiresAt = TokenLifetime.ExpiresAt(Secret, value, CapturedAt); ForgetBrowser(); } } }
    internal string? RememberedOrigin { get; set; }
    internal bool IsSnapshot { get; set; }
    /// <summary>
    /// No equality check: every assignment restamps CapturedAt, recomputes the expiry and forgets
    /// the browser session, even when the value is the same.
    /// </summary>
    public string Secret { get=>secret; set { secret = value; CapturedAt = DateTimeOffset.UtcNow; ExpiresAt = TokenLifetime.ExpiresAt(value, Kind, CapturedAt); ForgetBrowser(); } }
    internal DateTimeOffset CapturedAt { get; set; } = DateTimeOffset.UtcNow;
    internal DateTimeOffset? ExpiresAt { get; set; }
    public string HeaderName { get; set; } = "Authorization";
    public string Prefix { get; set; } = "";
    public string Authority { get; set; } = "";
    public string ClientId { get; set; } = "e2e-tester";
    public string Scope { get; set; } = "openid profile api offline_access";
    public string RedirectUri { get; set; } = "http://127.0.0.1:7890/callback/";
    public string ExpectedSubject { get => expectedSubject; set => Set(ref expectedSubject, value); }
    public bool AutomaticRefresh { get; set; } = true;
    public bool AllowLocalHttp { get; set; }
    private string secret = "";
    private AuthKind kind;
    private string expectedSubject = "";
    public Infrastructure.BrowserTokenSession? BrowserSession { get; private set; }
    /// <summary>
    /// Text depends on whether a browser session exists and still works, or else whether a token is
    /// stored for a configurable alias.
    /// </summary>
    public string SessionDescription => BrowserSession is { } session
        ? session.RequiresLogin ? "Session is no longer usable. Sign in again before sending."
        : $"{session.Identity.DisplayName}\nSubject: {session.Identity.Subject}\nIssuer: {session.Identity.Issuer}\nAccess token expires: {session.Identity.ExpiresAt:u}\nIdentity verified by signed OIDC ID token"
        : IsConfigurable ? Secret.Length == 0 ? "Not signed in · choose a sign-in method below" : $"Token stored · expires {ExpiresAt:u} · supplied identity is not independently verified" : "No authentication";
    public bool CanEnterToken => IsConfigurable && BrowserSession is null;

    public void InstallBrowser(Infrastructure.BrowserTokenSession session)
    {
        // Kind is set first because its setter calls ForgetBrowser, which would clear a session
        // assigned before it.
        Kind = AuthKind.Bearer;
        // The backing field is written directly, so CapturedAt and ExpiresAt stay as they were and
        // ForgetBrowser is not called again.
        secret = "";
        BrowserSession = session;
        ExpectedSubject = session.Identity.Subject;
        RefreshSession();
    }

    public void ForgetBrowser()
    {
        BrowserSession = null;
        RefreshSession();
    }

    /// <summary>
    /// Raises change notifications for the two members that depend on BrowserSession.
    /// </summary>
    public void RefreshSession()
    {
        Changed(nameof(SessionDescription));
        Changed(nameof(CanEnterToken));
    }

    public Task<IdentitySession> ResolveAsync(CancellationToken token)
    {
        // Only a stored token with a known expiry at or before now is rejected; a null ExpiresAt
        // is never treated as expired.
        if (BrowserSession is null && Secret.Length > 0 && ExpiresAt is { } expiresAt && expiresAt <= DateTimeOffset.UtcNow)
        {
            // Clearing through the setter also recomputes ExpiresAt before the exception stops the
            // send.
            Secret = "";
            throw new InvalidOperationException("This saved token has expired. Choose another identity or sign in again.");
        }
        // A browser session supplies its own identity, refreshed when AutomaticRefresh allows;
        // otherwise the stored token is wrapped in a completed task.
        return BrowserSession?.GetIdentityAsync(Alias, AutomaticRefresh, token) ?? Task.FromResult(Session);
    }

    /// <summary>
    /// Built fresh from the current values on each access.
    /// </summary>
    public IdentitySession Session => new(Alias, Kind, Secret, HeaderName, Prefix);

    /// <summary>
    /// Makes sure the identity can supply a session before a permission action: a browser session
    /// is refreshed when due, a token must be present and unexpired. "none" needs nothing.
    /// </summary>
    public async Task PrepareSessionAsync(CancellationToken token)
    {
        if (!IsConfigurable) return;
        if (BrowserSession is null && Secret.Length == 0) throw new InvalidOperationException($"Sign in as '{Alias}' before applying this action.");
        // The resolved session is discarded; the call is made only for the expiry check and the
        // browser refresh.
        await ResolveAsync(token);
    }

    /// <summary>
    /// The alias is the text shown wherever the editor is turned into a string.
    /// </summary>
    public override string ToString() => Alias;
}
