/*
 * Hosts a WebView2 browser where the user signs in to a Swagger page, and hands a Bearer token for
 * one permitted server authority to the install callback. The constructor validates the address,
 * derives a browser profile name and binds a keyboard shortcut; the browser itself starts on
 * Loaded in InitializeAsync, which completes Ready. Tokens arrive two ways: Capture sees
 * Authorization headers on requests from the main browser or its popups, and ReadAuthorizedAsync
 * runs a script against the Swagger UI's authorization state. Both paths store into candidate, and
 * ApplyToken passes it to install and closes the window. The closed flag is checked after awaits,
 * so work that finishes late stops once the window is gone.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using E2ETester.Application;
using Microsoft.Web.WebView2.Core;

namespace E2ETester.Desktop;

public partial class SwaggerLoginWindow
{
    /// <summary>
    /// Shared by the main browser and every popup, so they see the same cookies; it is fixed at
    /// construction and does not follow later OpenSwagger address changes.
    /// </summary>
    private readonly string profileName;
    /// <summary>
    /// Each popup removes itself on Closed, so code that closes popups iterates over a copy.
    /// </summary>
    private readonly List<Window> popups = [];
    private CoreWebView2Environment? environment;
    /// <summary>
    /// Authority that bounds token capture; only OpenSwagger replaces it, and only with a validated
    /// address.
    /// </summary>
    private Uri permitted;
    /// <summary>
    /// Last accepted token awaiting use; cleared on navigation, session clear, read start,
    /// successful apply and window close.
    /// </summary>
    private string? candidate;
    /// <summary>
    /// ready is set once the main browser is configured; reading prevents overlapping script reads
    /// and blocks UseCapturedToken during a read.
    /// </summary>
    private bool ready, closed, reading;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Ready does not run inside
    /// InitializeAsync. The task faults if the browser cannot start, and is cancelled if the
    /// window closes before the browser is ready.
    /// </summary>
    public TaskCompletionSource Ready { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal int PopupCount => popups.Count;
    /// <summary>
    /// A throw from install is shown in Status and leaves the window open.
    /// </summary>
    private readonly Action<string> install;
    private readonly string? browserDataDirectory;
    public SwaggerLoginWindow(string address, Action<string> install, string profileKey = "default", string? browserDataDirectory = null)
    {
        InitializeComponent();
        this.install = install;
        this.browserDataDirectory = browserDataDirectory;
        // Validation runs before the key and Closed handlers are attached, so an invalid address
        // fails construction without wiring any events.
        this.permitted = SwaggerTokenCapture.ValidateAddress(address);
        Address.Text = address;
        this.profileName = ProfileName(permitted.GetLeftPart(UriPartial.Authority), profileKey);
        var bindings = ShortcutPreferences.Load(ShortcutPreferences.DefaultPath);
        // Key.None means the action is unbound, so tooltip and accelerator text stay empty and the
        // key handler ignores every key.
        var shortcut = bindings["swagger-use"];
        ReadAndUseToken.ToolTip = "Read Swagger authorization and import it for the selected identity" + (shortcut.Key == Key.None ? "" : " (" + shortcut.Display + ")");
        System.Windows.Automation.AutomationProperties.SetAcceleratorKey(ReadAndUseToken, shortcut.Key == Key.None ? "" : shortcut.Display);
        PreviewKeyDown += async (_, e) =>
        {
            // With Alt held WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Modifiers must match exactly; Ctrl+Shift+K does not trigger a Ctrl+K binding.
            if (shortcut.Key == Key.None || key != shortcut.Key || Keyboard.Modifiers != shortcut.Modifiers) return;
            // Repeats are still marked handled so a held key does not reach the page, but only the
            // first press reads.
            e.Handled = true;
            if (!e.IsRepeat && ReadAndUseToken.IsEnabled) await ReadAndUseAsync();
        };
        Loaded += InitializeAsync;
        Closed += (_, _) =>
        {
            // Set first so pending async continuations in the other methods see it and stop.
            closed = true;
            candidate = null;
            // Has no effect if Ready already completed or faulted.
            Ready.TrySetCanceled();
            foreach (var popup in popups.ToArray()) popup.Close();
            Browser.Dispose();
        };
    }
    /// <summary>
    /// Applied to the main browser and to each popup, so headers sent from popups also reach
    /// Capture.
    /// </summary>
    private void ConfigureBrowser(CoreWebView2 core)
    {
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = true;
        core.Settings.IsGeneralAutofillEnabled = false;
        // Expose no local/desktop integrations to the authorization server.
        core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
        core.DownloadStarting += (_, args) => args.Cancel = true;
        core.NewWindowRequested += OpenPopup;
        core.NavigationCompleted += (_, args) =>
        {
            if (!args.IsSuccess && !closed) Status.Text = "Browser navigation failed: " + args.WebErrorStatus + ". Use Back or Reload to retry.";
        };
        core.ProcessFailed += (_, args) =>
        {
            if (!closed) Status.Text = "Browser process stopped: " + args.ProcessFailedKind + ". Reopen the Swagger browser to recover.";
        };
        // The "*" filter with all contexts and source kinds routes every request to
        // WebResourceRequested; Capture then decides by authority whether a header counts.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += (_, args) =>
        {
            if (!closed && args.Request.Headers.Contains("Authorization"))
                Capture(args.Request.Uri, args.Request.Headers.GetHeader("Authorization"));
        };
    }
    private async void OpenPopup(object? sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // The deferral keeps the new-window request pending across the await; the finally releases
        // it on every path.
        var deferral = args.GetDeferral();
        try
        {
            // Marking it handled stops WebView2 from opening its own window.
            args.Handled = true;
            if (closed || environment is null) return;
            var view = new Microsoft.Web.WebView2.Wpf.WebView2();
            var popup = new Window
            {
                Title = "Swagger authorization",
                Width = 1000,
                Height = 760,
                Owner = this,
                Content = view,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false
            };
            // Lets the post-await check and the catch know whether the user closed the popup while
            // its browser was starting.
            bool popupClosed = false;
            popup.Closed += (_, _) => { popupClosed = true; popups.Remove(popup); view.Dispose(); };
            popups.Add(popup);
            try
            {
                popup.Show();
                var popupOptions = environment.CreateCoreWebView2ControllerOptions();
                // Same environment and profile name as the main browser, so sign-in cookies are
                // shared.
                popupOptions.ProfileName = profileName;
                await view.EnsureCoreWebView2Async(environment, popupOptions);
                if (closed || popupClosed) return;
                ConfigureBrowser(view.CoreWebView2!);
                view.CoreWebView2!.WindowCloseRequested += (_, _) => popup.Close();
                // Assigning NewWindow makes the requested page load in this popup's browser.
                args.NewWindow = view.CoreWebView2;
            }
            catch
            {
                if (!popupClosed) popup.Close();
                if (!closed) Status.Text = "The authorization window could not open. Reload Swagger and try Authorize again.";
            }
        }
        finally { deferral.Dispose(); }
    }
    /// <summary>
    /// SHA-256 of UTF-8 "origin|key", upper-case hex cut to 32 characters; the same origin and key
    /// always give the same profile, and changing either gives a different one.
    /// </summary>
    internal static string ProfileName(string origin, string key)
        => "swagger-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(origin + "|" + key)))[..32];
    private async void InitializeAsync(object sender, RoutedEventArgs e)
    {
        try
        {
            // Falls back to RememberedSessions.BrowserDirectory when no folder was passed to the
            // constructor.
            var folder = browserDataDirectory ?? RememberedSessions.BrowserDirectory;
            environment = await CoreWebView2Environment.CreateAsync(null, folder, null);
            // If the window closed mid-start, Ready was already cancelled by the Closed handler,
            // so returning leaves it cancelled.
            if (closed) return;
            var options = environment.CreateCoreWebView2ControllerOptions();
            options.IsInPrivateModeEnabled = false;
            options.ProfileName = profileName;
            await Browser.EnsureCoreWebView2Async(environment, options);
            if (closed) return;
            var core = Browser.CoreWebView2!;
            ConfigureBrowser(core);
            // Set before Ready completes, so code resumed by Ready finds the buttons and handlers
            // usable.
            ready = true;
            ReadToken.IsEnabled = ReadAndUseToken.IsEnabled = true;
            core.Navigate(permitted.AbsoluteUri);
            Ready.TrySetResult();
            Status.Text = "Sign in here. Role identities share this server’s browser cookies and site data; their imported JWTs remain separate. Only Bearer tokens for " + permitted.GetLeftPart(UriPartial.Authority) + " are accepted.";
        }
        catch
        {
            Status.Text = "Swagger browser could not start. Install Microsoft Edge WebView2 Runtime, or use the manual token field.";
            Ready.TrySetException(new InvalidOperationException("Swagger browser initialization failed."));
        }
    }
    private void OpenSwagger(object sender, RoutedEventArgs e)
    {
        try
        {
            // Validation runs before the ready check, so a bad address shows its message even
            // before the browser starts.
            var trusted = SwaggerTokenCapture.ValidateAddress(Address.Text);
            if (!ready) return;
            permitted = trusted;
            // A token captured under the previous scope is dropped.
            candidate = null;
            UseToken.IsEnabled = false;
            Browser.CoreWebView2.Navigate(trusted.AbsoluteUri);
            Status.Text = "Capture scope: " + trusted.GetLeftPart(UriPartial.Authority);
        }
        catch (InvalidDataException ex) { Status.Text = ex.Message; }
    }
    private void Capture(string url, string header)
    {
        // FromAuthorization returns null for headers it rejects; a rejected header leaves any
        // earlier candidate in place, and an accepted one replaces it.
        var token = SwaggerTokenCapture.FromAuthorization(permitted, url, header);
        if (token is null) return;
        candidate = token;
        UseToken.IsEnabled = true;
        Status.Text = "Bearer token available for " + permitted.GetLeftPart(UriPartial.Authority) + ". Choose Use token to import it; API permissions are checked when you send.";
    }
    private void GoBack(object sender, RoutedEventArgs e) { if (ready && Browser.CoreWebView2.CanGoBack) Browser.CoreWebView2.GoBack(); }
    private void ReloadPage(object sender, RoutedEventArgs e) { if (ready) Browser.CoreWebView2.Reload(); }
    private async void ClearSession(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        try
        {
            // Popups and loading are stopped before the profile is cleared; the clear covers all
            // data of the profile shared with popups.
            foreach (var popup in popups.ToArray()) popup.Close();
            Browser.CoreWebView2.Stop();
            candidate = null;
            UseToken.IsEnabled = false;
            await Browser.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile);
            if (closed) return;
            Browser.CoreWebView2.Navigate(permitted.AbsoluteUri);
            Status.Text = "Shared browser cookies, site data and saved passwords cleared for this server. Sign in with the account you want to test. All previously imported identity JWTs are unchanged.";
        }
        catch { if (!closed) Status.Text = "Could not clear the browser session. Close and reopen the browser, then try again."; }
    }
    public bool HasCandidate => candidate is not null;

    /// <summary>
    /// Returns a token only when the page exposes exactly one distinct token and Capture accepts
    /// it; every other outcome returns null with a reason in Status.
    /// </summary>
    public async Task<string?> ReadAuthorizedAsync()
    {
        if (reading || closed) return null;
        candidate = null;
        UseToken.IsEnabled = false;
        // The current page must be on the permitted authority before any script runs.
        if (!ready || !Uri.TryCreate(Browser.Source?.AbsoluteUri, UriKind.Absolute, out var current)
            || current.GetLeftPart(UriPartial.Authority) != permitted.GetLeftPart(UriPartial.Authority))
        {
            Status.Text = "Finish signing in and return to Swagger first.";
            return null;
        }
        var origin = permitted.GetLeftPart(UriPartial.Authority);
        const string script = """
(() => {
  if (location.origin !== EXPECTED_ORIGIN) return [];
  const ui = window.ui || window.swaggerUI;
  const state = ui?.authSelectors?.authorized?.();
  const auth = state?.toJS ? state.toJS() : state;
  if (!auth) return [];
  return Object.values(auth).flatMap(a => {
    if (a?.token?.access_token) return [a.token.access_token];
    if (a?.schema?.type === 'http' && a.schema.scheme?.toLowerCase() === 'bearer' && typeof a.value === 'string') return [a.value.replace(/^Bearer\s+/i, '')];
    if (a?.schema?.in === 'header' && a.schema.name?.toLowerCase() === 'authorization' && /^Bearer\s+/i.test(a.value || '')) return [a.value.replace(/^Bearer\s+/i, '')];
    return [];
  });
})()
""";
        // EXPECTED_ORIGIN becomes a JSON string literal, so the origin is quoted and escaped; the
        // script returns an empty array on any other page origin.
        var expressionSource = script.Replace("EXPECTED_ORIGIN", JsonSerializer.Serialize(origin));
        reading = true;
        ReadToken.IsEnabled = ReadAndUseToken.IsEnabled = false;
        Status.Text = "Reading Swagger authorization…";
        try
        {
            // ExecuteScriptAsync returns the result as JSON; an array element that is not a string
            // makes deserialization throw into the catch.
            var result = await Browser.ExecuteScriptAsync(expressionSource);
            var tokens = JsonSerializer.Deserialize<string[]>(result) ?? [];
            // Discards the result if the window closed, OpenSwagger changed scope, or the browser
            // navigated away during the await.
            if (closed || permitted.GetLeftPart(UriPartial.Authority) != origin || Browser.Source?.GetLeftPart(UriPartial.Authority) != origin) return null;
            // Example: an OAuth entry and a header entry both holding token T give [T, T], which
            // becomes [T] and is used.
            tokens = tokens.Distinct().ToArray();
            if (tokens.Length == 1)
            {
                // Cleared so an earlier candidate cannot look like success if Capture rejects this
                // token.
                candidate = null;
                Capture(permitted.AbsoluteUri, "Bearer " + tokens[0]);
                if (candidate is null)
                    Status.Text = "Swagger returned an unusable token. Authorize again, then retry.";
                return candidate;
            }
            Status.Text = tokens.Length > 1
                ? "Multiple authorized tokens found. Make a read-only API request in Swagger to select the token actually used."
                : "No authorized access token found yet. Use Swagger Authorize, or Try it out on a read-only endpoint to capture its Bearer header.";
        }
        catch { if (!closed) Status.Text = "This Swagger page does not expose its authorization model. Use Try it out on a read-only API request instead."; }
        finally { reading = false; if (!closed) ReadToken.IsEnabled = ReadAndUseToken.IsEnabled = ready; }
        return null;
    }
    /// <summary>
    /// Shared by the keyboard shortcut and the read-and-use button.
    /// </summary>
    internal async Task ReadAndUseAsync()
    {
        var tokenSource = await ReadAuthorizedAsync();
        if (tokenSource is not null && !closed)
            ApplyToken(tokenSource);
    }
    private async void ReadAndUseAuthorizedToken(object sender, RoutedEventArgs e) => await ReadAndUseAsync();
    /// <summary>
    /// The candidate is cleared and the window closed only after install returns without throwing.
    /// </summary>
    private void ApplyToken(string token)
    {
        try
        {
            install(token);
            candidate = null;
            Close();
        }
        catch (Exception ex) { Status.Text = "Could not use token: " + ex.Message; }
    }
    private async void ReadAuthorizedToken(object sender, RoutedEventArgs e) => await ReadAuthorizedAsync();
    private void UseCapturedToken(object sender, RoutedEventArgs e)
    {
        // Ignored during a read, because ReadAuthorizedAsync clears candidate and may replace it.
        if (!reading && candidate is not null)
        {
            ApplyToken(candidate);
        }
    }
    private void CloseWindow(object sender, RoutedEventArgs e) => Close();
}
