/*
 * Runs a two-pass end-to-end check that user, admin and view-only bearer identities each stay
 * bound to their own cases. It serves the cases from a local HttpListener and writes a three-case
 * package with permission-preparation plans to a temp folder. Each pass opens that package in a
 * fresh MainViewModel workspace. Identities are remembered only on the first pass, so the second
 * relies on what the first stored. The local Verify answers one request and checks its
 * Authorization header and the resulting verdict. Failures throw InvalidOperationException.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Desktop;

/// <summary>
/// User, admin, and query-only tokens remain separate, proven roles: a restart smoke with JWT
/// fixtures (accounts.permissions=4 vs 8; 2h JWT claims).
/// </summary>
internal static class RoleIdentitySmoke {
    internal static async Task RunAsync() {
        string root = Path.Combine(Path.GetTempPath(), "E2E-roles", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        using var port = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped so
        // HttpListener can claim that port.
        port.Start(); int number = ((IPEndPoint)port.LocalEndpoint).Port; port.Stop();
        string baseUrl = $"http://127.0.0.1:{number}";
        using var server = new HttpListener();
        server.Prefixes.Add(baseUrl + "/"); server.Start();
        var package = SuiteDefaults.Create("New API test suite", "https://api.example.test"); package.BaseUrl = baseUrl;
        foreach (var (id, identity, permissions) in new[] { ("admin-one", "cloud-clientadmin", "4"), ("viewer", "cloud-viewonly", "8"), ("admin-two", "cloud-clientadmin", "4") }) {
            package.Cases.Add(new() { Id = id, Request = new() { Url = "/" + id, IdentityRef = identity }, Assertions = [new()], Preparation = Prep(permissions) });
        }
        string file = Path.Combine(root, "roles.jsee"); File.WriteAllText(file, PackageJson.Write(package));
        // The user token carries permissions 15, which matches neither plan value (4 or 8), so a
        // case that sends it was not routed to a role identity.
        string userJwt = Jwt(15), adminJwt = Jwt(4), viewerJwt = Jwt(8);
        // Both passes share the sessions folder but use separate workspace folders.
        for (int restart = 0; restart < 2; restart++) {
            using var model = new MainViewModel(Path.Combine(root, "workspace-" + restart), Path.Combine(root, "sessions"));
            model.OpenPackageFile(file);
            if (restart == 0) foreach (var (alias, secret) in new[] { ("cloud-user", userJwt), ("cloud-clientadmin", adminJwt), ("cloud-viewonly", viewerJwt) }) {
                var editor = model.Identities.Single(i => i.Alias == alias); editor.Kind = AuthKind.Bearer; editor.Secret = secret; model.RememberIdentity(editor);
            }
            model.SelectedCase = model.Cases[0]; await model.Send.RunAsync();
            await Verify(model, model.Cases[1].Baseline.Id, userJwt);
            await Verify(model, "admin-one", adminJwt);
            await model.PrepareCase.RunAsync();
            // Prepare must detect that the identity's token already carries the required claim
            // instead of running the preparation again.
            if (!model.Message.Contains("already has the required permissions")) throw new InvalidOperationException("Prepare tried to repeat work for a cached role.");
            await Verify(model, "viewer", viewerJwt); await Verify(model, "admin-two", adminJwt);
            if (model.HasPendingPreparation || model.Identities.Any(i => i.IsSnapshot)) throw new InvalidOperationException("Cached roles created preparations or timestamp identities.");
            // A token whose permissions claim is 8 is put on the admin identity, whose plans
            // require 4, so the send must be refused.
            var admin = model.Identities.Single(i => i.Alias == "cloud-clientadmin"); admin.Secret = viewerJwt; await model.Send.RunAsync();
            if (!model.Message.Contains("needs a valid JWT")) throw new InvalidOperationException("Mismatched permission token was accepted.");
            // Passing -1 hours sets exp one hour in the past.
            admin.Secret = Jwt(4, -1); await model.Send.RunAsync();
            if (!model.Message.Contains("expired")) throw new InvalidOperationException("Expired role token was accepted.");
        }

        // GetContextAsync is started before the send so the request is captured, and the wait
        // fails after 10 seconds if nothing arrives. The request is answered with 200 "ok" before
        // the send is awaited, and the attempt must end as Pass.
        async Task Verify(MainViewModel model, string id, string token) {
            model.SelectedCase = model.Cases.Single(c => c.Baseline.Id == id);
            var accepted = server.GetContextAsync(); var send = model.Send.RunAsync();
            var context = await accepted.WaitAsync(TimeSpan.FromSeconds(10));
            if (context.Request.Headers["Authorization"] != "Bearer " + token) throw new InvalidOperationException("Wrong named identity sent for " + id);
            byte[] body = Encoding.UTF8.GetBytes("ok"); context.Response.StatusCode = 200; context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body); context.Response.Close(); await send;
            if (model.SelectedAttempt?.Verdict != Verdict.Pass) throw new InvalidOperationException("Role reuse blocked: " + model.Message);
        }
    }
    /// <summary>
    /// Each plan targets the accounts row with key 1 and compares the JWT "permissions" claim
    /// against the plan value.
    /// </summary>
    static PreparationPlan Prep(string value) => new() { Table = "accounts", KeyJson = "1", ValueColumn = "permissions", ValueJson = value, RequireFreshLogin = true, JwtClaim = "permissions" };
    /// <summary>
    /// Builds a three-segment token around a payload holding permissions and an exp of now plus the
    /// given hours in Unix seconds. The payload is base64url-encoded by trimming padding and
    /// swapping '+' and '/'.
    /// </summary>
    static string Jwt(int permissions, int hours = 2) => "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"permissions\":{permissions},\"exp\":{DateTimeOffset.UtcNow.AddHours(hours).ToUnixTimeSeconds()}}}")).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".test";
}
