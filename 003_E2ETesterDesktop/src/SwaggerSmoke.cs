/*
 * Runs an end-to-end smoke check of the Swagger sign-in window against a local HTTP server on a
 * free loopback port. The server loop serves a page exposing `window.ui.authSelectors`, a
 * `/redirect` → `/callback` popup pair and a counting `/whoami` endpoint. `RunAsync` drives the
 * login window through popup, token-selection and persistence checks, then the main view model's
 * import-and-send flow. `RunAsync` relies on `CompleteImportDialogAsync`, queued on the
 * dispatcher, to finish whichever login window the view model opens. Any failure surfaces as an
 * exception.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
namespace E2ETester.Desktop;
internal static class SwaggerSmoke
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability","CA2007:DoNotDirectlyAwaitATask",Justification="Test-only WPF smoke awaits its owned windows.")]
    public static async Task RunAsync(Window owner,string path)
    {
        // Binding to port 0 makes the OS pick a free loopback port; the listener is stopped at
        // once so HttpListener can claim that port.
        var listener=new TcpListener(IPAddress.Loopback,0);
        listener.Start();
        var port=((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var url=$"http://127.0.0.1:{port}/";
        var server=new HttpListener();
        try
        {
            server.Prefixes.Add(url); server.Start();
            // apiRequests counts only `/whoami` hits, and correctBearer reflects the last such
            // hit, so later checks expect exact counts of 0, 1 and 2.
            int apiRequests=0; bool correctBearer=false;
            // The loop runs until `server.Stop()` makes GetContextAsync throw, which the filter at
            // its end swallows so the awaited loop ends quietly.
            var serverLoop=Task.Run(async()=>{try{while(server.IsListening){var ctx=await server.GetContextAsync();
                // WebView2 messaging is not counted here; only requests sent by the view model
                // reach this path.
                if(ctx.Request.Url!.AbsolutePath=="/whoami"){Interlocked.Increment(ref apiRequests);correctBearer=ctx.Request.Headers["Authorization"]=="Bearer access-canary-551";var body=Encoding.UTF8.GetBytes("127.0.0.1");ctx.Response.ContentType="text/plain";await ctx.Response.OutputStream.WriteAsync(body);ctx.Response.Close();continue;}
                if(ctx.Request.Url!.AbsolutePath=="/redirect"){ctx.Response.StatusCode=302;ctx.Response.RedirectLocation="/callback";ctx.Response.Close();continue;}
                // The callback page posts 'oauth-complete' to its opener at the same origin and
                // then closes itself, which the popup checks below wait for.
                if(ctx.Request.Url!.AbsolutePath=="/callback"){var cb=Encoding.UTF8.GetBytes("<script>window.opener.postMessage('oauth-complete',location.origin);window.close();</script>");ctx.Response.ContentType="text/html";await ctx.Response.OutputStream.WriteAsync(cb);ctx.Response.Close();continue;}
                // Every other path, including `/api` and the root, gets this page, whose
                // authorized selector returns only an id_token until later steps replace it.
                var buffer=Encoding.UTF8.GetBytes("<html><body><h1>Local Swagger capture check</h1><script>window.ui={authSelectors:{authorized:()=>({oauth:{token:{id_token:'identity-only-canary'}}})}};</script></body></html>");
                ctx.Response.ContentType="text/html";await ctx.Response.OutputStream.WriteAsync(buffer);ctx.Response.Close();}}catch(Exception ex) when(ex is HttpListenerException or ObjectDisposedException){} });
            string? imported=null;
            // A fresh profile key and temp directory isolate each run from earlier runs' stored
            // sessions.
            var profileKey="smoke-"+Guid.NewGuid().ToString("N");
            var dataDir=Path.Combine(Path.GetTempPath(),"e2e-shared-browser-"+Guid.NewGuid().ToString("N"));
            var sessions=new RememberedSessions(dataDir);
            // Exercise the upgrade adoption path: a new role on the same origin must reuse
            // the existing sign-in profile for that origin.
            sessions.Update(entries=>{entries.Add(new RememberedIdentity(RememberedSessions.Origin(url),"cloud-user",profileKey,E2ETester.Core.AuthKind.Bearer,"original-role-token","Authorization",string.Empty,null,null,false));});
            // A different role on the same origin must map to the profile key stored above.
            var sharedProfile=sessions.SharedBrowserProfile(url,"cloud-clientadmin");
            if(sharedProfile!=profileKey)throw new InvalidOperationException("Upgrade did not adopt the previous sign-in profile.");
            // The callback records whatever token the window imports; it stays null until an
            // explicit import.
            var dialog=new SwaggerLoginWindow(url,token=>imported=token,sharedProfile){Owner=owner,ShowInTaskbar=false};
            // Holds any failure so cleanup can close the dialog, stop the server and await its
            // loop before the exception is rethrown with its original stack.
            object? failure=null;
            try
            {
            // WaitAsync throws TimeoutException if the window does not signal readiness within 30
            // seconds.
            dialog.Show(); await dialog.Ready.Task.WaitAsync(TimeSpan.FromSeconds(30));
            // ExecuteScriptAsync returns JSON, so a true result arrives as the string "true"; this
            // polls up to 100 times at 100 ms, about 10 seconds.
            for(int i=0;i<100&&await dialog.Browser.ExecuteScriptAsync("!!window.ui")!="true";i++) await Task.Delay(100);
            if(await dialog.Browser.ExecuteScriptAsync("!!window.ui")!="true") throw new InvalidOperationException("Smoke page failed to load.");
            await dialog.Browser.ExecuteScriptAsync("window.oauthDone=false;window.addEventListener('message',e=>{if(e.origin===location.origin && e.data==='oauth-complete')window.oauthDone=true});window.authPopup=window.open('about:blank','oauth');window.authPopup.location='/redirect';");
            // Waits for both the opener's message flag and the window reporting zero open popups.
            for(int i=0;i<100 && (await dialog.Browser.ExecuteScriptAsync("window.oauthDone===true")!="true" || dialog.PopupCount!=0);i++) await Task.Delay(100);
            if(await dialog.Browser.ExecuteScriptAsync("window.oauthDone===true && !!window.ui")!="true" || dialog.PopupCount!=0) throw new InvalidOperationException("OAuth popup redirect/opener/close failed.");
            // max-age makes the cookie persistent, so it can outlive the window and be checked
            // after reopening.
            await dialog.Browser.ExecuteScriptAsync("localStorage.setItem('session-check','retained');document.cookie='session-check=retained;max-age=3600;path=/';");
            // With only an id_token available, reading must not produce a candidate.
            await dialog.ReadAuthorizedAsync(); if(dialog.HasCandidate) throw new InvalidOperationException("ID token must not be imported as an access token.");
            await dialog.Browser.ExecuteScriptAsync("window.ui.authSelectors.authorized=()=>({oauth:{token:{access_token:'access-canary-551'}}})");
            await dialog.ReadAuthorizedAsync(); if(!dialog.HasCandidate || imported!=null) throw new InvalidOperationException("Authorized token capture must require explicit import.");
            // Once authorization disappears, a combined read must neither import the earlier
            // candidate nor close the window.
            await dialog.Browser.ExecuteScriptAsync("window.ui.authSelectors.authorized=()=>({})"); await dialog.ReadAndUseAsync();
            if(imported!=null || !dialog.IsVisible || dialog.HasCandidate) throw new InvalidOperationException("Combined read imported a stale token after authorization disappeared.");
            // Two schemes with different access tokens are ambiguous, so nothing may be imported.
            await dialog.Browser.ExecuteScriptAsync("window.ui.authSelectors.authorized=()=>({a:{token:{access_token:'first'}},b:{token:{access_token:'second'}}})");
            await dialog.ReadAndUseAsync(); if(imported!=null || !dialog.IsVisible) throw new InvalidOperationException("Combined read imported an ambiguous token.");
            // The fetch carries a Bearer header; the 500 ms delay gives the window time to observe
            // the request before the screenshot and import.
            await dialog.Browser.ExecuteScriptAsync("fetch('/api',{headers:{Authorization:'Bearer network-canary-552'}})");
            await Task.Delay(500);
            using(var capture=File.Create(path+".swagger-page.png")) await dialog.Browser.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png,capture);
            // Raising Click directly imports the current candidate as if the button were pressed;
            // the check expects the network token.
            dialog.UseToken.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            if(imported!="network-canary-552") throw new InvalidOperationException("Network Bearer token capture/import failed.");
            // A new RememberedSessions on the same directory re-reads the stored state; the one
            // stored identity must keep its own secret.
            var restartedProfile=new RememberedSessions(dataDir).SharedBrowserProfile(url,"cloud-viewonly");
            if(restartedProfile!=sharedProfile || sessions.Read().Single().Secret!="original-role-token") throw new InvalidOperationException("Sharing a browser changed an identity JWT or lost its persistent profile mapping.");
            // The browser selection survives even after the identities are deleted.
            sessions.Update(entries=>entries.Clear());
            // The mapping must persist after the entries are cleared.
            if(new RememberedSessions(dataDir).SharedBrowserProfile(url,"third-role")!=sharedProfile) throw new InvalidOperationException("Browser mapping was lost when tokens expired or were deleted.");
            if(sessions.SharedBrowserProfile("https://different.example.test","other-origin")==sharedProfile) throw new InvalidOperationException("Browser mapping crossed server origins.");
            var reopened=new SwaggerLoginWindow(url,_=>{},restartedProfile){Owner=owner,ShowInTaskbar=false};
            try
            {
            reopened.Show();
            await reopened.Ready.Task.WaitAsync(TimeSpan.FromSeconds(30)); bool retained=false;
            // Polls about 10 seconds for both the localStorage item and the cookie written earlier
            // under the same profile.
            for(int i=0;i<100&&!retained;i++){retained=await reopened.Browser.ExecuteScriptAsync("location.protocol==='http:' && localStorage.getItem('session-check')==='retained' && document.cookie.includes('session-check=retained')")=="true"; if(!retained)await Task.Delay(100);}
            if(!retained) throw new InvalidOperationException("Cookies and local storage did not survive browser reopening.");
            // Clears the shared profile's data once retention is proven.
            await reopened.Browser.CoreWebView2.Profile.ClearBrowsingDataAsync(Microsoft.Web.WebView2.Core.CoreWebView2BrowsingDataKinds.AllProfile);
            }
            finally{reopened.Close();}
            // The view-model checks run only when the owner's DataContext is a MainViewModel;
            // otherwise this part is skipped.
            if(owner.DataContext is MainViewModel vm)
            {
                Task? interaction=null;
                vm.LoadNewSuite(); vm.BaseUrl=url.TrimEnd('/');vm.SwaggerUrl=url; vm.NewIdentity.Execute(null);
                // Cases[1] needs at least two cases in the new suite.
                var selected=vm.SelectedIdentity; if(vm.Cases[1].IdentityRef!=selected.Alias) throw new InvalidOperationException("Setup validation kept the previous identity.");
                // Queues the dialog completion on the dispatcher so it runs after OpenSwagger has
                // shown its login window; interaction stays null if it never ran.
                owner.Dispatcher.BeginInvoke(new Action(()=>interaction=CompleteImportDialogAsync()));
                await vm.OpenSwagger.RunAsync();
                await (interaction ?? throw new InvalidOperationException("Import dialog did not open."));
                // A pass with apiRequests still 0 proves the import signed in without calling
                // `/whoami`.
                if(vm.SelectedAttempt?.Verdict!=E2ETester.Core.Verdict.Pass || vm.SelectedAttempt.IdentityAlias!=selected.Alias||apiRequests!=0)throw new InvalidOperationException("Swagger import did not complete sign-in without HTTP: "+vm.Message);
                vm.Next.Execute(null);
                if(!ReferenceEquals(vm.SelectedIdentity,selected))throw new InvalidOperationException("Next step lost the imported identity.");
                // Each Send should hit `/whoami` once with the token that
                // CompleteImportDialogAsync supplied.
                await vm.Send.RunAsync(); if(vm.SelectedAttempt?.Verdict!=E2ETester.Core.Verdict.Pass||apiRequests!=1||!correctBearer)throw new InvalidOperationException("Imported token did not reach remote-IP request: "+vm.Message);
                await vm.Send.RunAsync(); if(apiRequests!=2||!correctBearer)throw new InvalidOperationException("Repeated request lost its bearer token.");
                vm.LoadNewSuite();vm.BaseUrl=url.TrimEnd('/');vm.SwaggerUrl=url;vm.SelectedIdentity=vm.Identities[0];
                // Resetting to null lets the check below detect whether this second queued
                // completion ran, rather than seeing the first task.
                interaction=null;
                owner.Dispatcher.BeginInvoke(new Action(()=>interaction=CompleteImportDialogAsync()));
                await vm.Send.RunAsync();
                await (interaction ?? throw new InvalidOperationException("Send did not open import dialog."));
                if(vm.SelectedAttempt?.Verdict!=E2ETester.Core.Verdict.Pass||vm.SelectedIdentity?.IsConfigurable!=true)throw new InvalidOperationException("Send retained the old unauthenticated identity after import: "+vm.Message);
            }
            }catch(Exception ex){failure=ex;} if(dialog.IsVisible)dialog.Close(); server.Stop();await serverLoop.ConfigureAwait(true);if(failure is Exception captured)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(captured).Throw();
        }
        finally
        {
            // Also covers failures before the inner try, such as the profile check, when the loop
            // was never awaited.
            if(server.IsListening)server.Stop();
            server.Close();
        }
    }
    internal static async Task CompleteImportDialogAsync()
    {
        // Single throws unless exactly one SwaggerLoginWindow is open, so earlier login windows
        // must be closed by this point.
        var dialog=System.Windows.Application.Current.Windows.OfType<SwaggerLoginWindow>().Single();
        await dialog.Ready.Task.WaitAsync(TimeSpan.FromSeconds(30));
        for(int i=0;i<100&&await dialog.Browser.ExecuteScriptAsync("!!window.ui")!="true";i++) await Task.Delay(100);
        // Supplies the access token that the `/whoami` handler compares against the Authorization
        // header.
        await dialog.Browser.ExecuteScriptAsync("window.ui.authSelectors.authorized=()=>({oauth:{token:{access_token:'access-canary-551'}}})");
        await dialog.ReadAndUseAsync();
    }
}
