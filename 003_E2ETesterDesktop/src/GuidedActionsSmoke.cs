/*
 * Runs an end-to-end smoke check of guided actions against a throwaway SQLite fixture and a
 * loopback HTTP listener, throwing InvalidOperationException at the first expectation that fails.
 * It seeds one account row, writes a package holding a cleanup DELETE and a permissions
 * preparation, and saves a run whose create attempts include a 201 response carrying an id. A
 * first MainViewModel resolves the cleanup URL from that saved response, answers the request
 * itself, applies the permission change and sends a case. A second view model over the same
 * workspace must still see the pending preparation, restores it, reapplies it with a manual JWT
 * identity and restores again, after which the row must hold its original value.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using Microsoft.Data.Sqlite;
using E2ETester.Application;
using E2ETester.Core;
using E2ETester.Infrastructure;

namespace E2ETester.Desktop;

internal static class GuidedActionsSmoke
{
    internal static async Task RunAsync(Window owner)
    {
        // A fresh GUID folder keeps the fixture database, package and workspace of each run apart
        // from earlier runs.
        var root = Path.Combine(Path.GetTempPath(), "E2E-actions-smoke", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var data = Path.Combine(root, "fixture.db");
        var connection = new SqliteConnectionStringBuilder { DataSource = data }.ToString();
        using (var db = new SqliteConnection(connection))
        {
            db.Open();
            using var command = db.CreateCommand();
            // Seeds account 1 with permissions 15; the plan writes 4, and the final query expects
            // 15 back after restoration.
            command.CommandText = "CREATE TABLE account(id INTEGER PRIMARY KEY, permissions INTEGER); INSERT INTO account VALUES(1,15)";
            command.ExecuteNonQuery();
        }
        int port;
        // Binding to port 0 lets the OS pick a free port, and the probe is stopped so the
        // HttpListener can take that port.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        var baseUrl = $"http://127.0.0.1:{port}";
        using var server = new HttpListener();
        server.Prefixes.Add(baseUrl + "/");
        server.Start();
        var plan = new PreparationPlan { Provider = DatabaseProvider.Sqlite, ConnectionRef = "admin", Table = "account", KeyJson = "1", ValueColumn = "permissions", ValueJson = "4" };
        // The placeholder in the URL is expected to resolve to 123 from the create response body,
        // as checked when the request is captured.
        var cleanup = new TestCase { Id = "cleanup", Title = "Remove created item", Request = new RequestDefinition { Method = "DELETE", Url = "/items/{{case.create./id}}", IdentityRef = "none" }, Assertions = [new() { Expected = "204" }] };
        var permissions = new TestCase { Id = "permissions", Title = "Choose permissions", Preparation = plan };
        var package = new TestPackage { SchemaVersion = "1.6", Id = "actions-demo", BaseUrl = baseUrl, Cases = [new TestCase { Id = "create" }], GuidedActions = [cleanup, permissions] };
        var packagePath = Path.Combine(root, "actions.jsee");
        File.WriteAllText(packagePath, PackageJson.Write(package));
        var runPath = Path.Combine(root, "workspace");
        var run = new TestRun { Package = package, BaseUrl = baseUrl, Attempts = [new() { CaseId = "create", State = AttemptState.Completed, Verdict = Verdict.Pass, Response = new ResponseSnapshot { StatusCode = 201, Body = """{"id":123}""" } }] };
        // A failing create attempt with no id is saved after the passing one, yet the smoke still
        // expects the cleanup URL to carry 123.
        run.Attempts.Add(new Attempt { CaseId = "create", State = AttemptState.Completed, Verdict = Verdict.Fail, Response = new ResponseSnapshot { StatusCode = 400, Body = "UICC already exists." } });
        // The store is disposed before the view model opens the same workspace path.
        using (var store = new SqliteRunStore(runPath)) await store.SaveAsync(run);
        using (var viewModel = new MainViewModel(runPath))
        {
            viewModel.OpenPackageFile(packagePath);
            viewModel.Database.Connections.Add(new() { Alias = "admin", Provider = DatabaseProvider.Sqlite, ConnectionString = connection });
            // Auto-confirms permission prompts so no dialog blocks the smoke.
            viewModel.PermissionConfirmation = () => true;
            if ((await viewModel.FindGuidedActionSourceAsync(cleanup.Request))?.Id != run.Id) throw new InvalidOperationException("Could not find the prior saved resource response.");
            // Listening starts before the guided request is sent, so the smoke can inspect the
            // request and answer it with 204.
            var cleanupCaptured = server.GetContextAsync();
            var executing = viewModel.ExecuteGuidedRequestAsync(cleanup, cleanup.Request, run);
            // Throws a TimeoutException if no request arrives within 10 seconds.
            var captured = await cleanupCaptured.WaitAsync(TimeSpan.FromSeconds(10));
            if (captured.Request.HttpMethod != "DELETE" || captured.Request.RawUrl != "/items/123") throw new InvalidOperationException("Cleanup did not target the captured resource.");
            captured.Response.StatusCode = 204;
            captured.Response.Close();
            // After cleanup, GuidedActionSource must be null again, so the guided request may not
            // leave suite state redirected.
            if (!(await executing).StartsWith("Pass") || viewModel.GuidedActionSource is not null) throw new InvalidOperationException("Cleanup affected suite execution or failed.");
            await viewModel.ApplyGuidedPermissionsAsync(permissions, plan, "none");
            // Applying permissions must leave a restorable pending preparation and add no attempts
            // to the source run.
            if (!viewModel.HasPendingPreparation || viewModel.GuidedActionSource!.Attempts.Count != 0) throw new InvalidOperationException("Permission action changed case coverage or lost recovery.");
            viewModel.SelectedIdentity!.Secret = "guidance-token";
            await viewModel.Send.RunAsync();
            if (viewModel.SelectedAttempt?.Verdict != Verdict.Pass) throw new InvalidOperationException("Applied action blocked the normal sign-in case: " + viewModel.Message);
            File.WriteAllText(Path.Combine(root, "guided-report.json"), Reports.Json(viewModel.GuidedActionSource));
            var actionsWindow = new GuidedActionsWindow(viewModel, package.GuidedActions) { Owner = owner };
            actionsWindow.Show();
            actionsWindow.Close();
        }

        // A second view model over the same workspace path stands in for an application restart.
        using (var viewModel = new MainViewModel(runPath))
        {
            viewModel.OpenPackageFile(packagePath);
            viewModel.Database.Connections.Add(new() { Alias = "admin", Provider = DatabaseProvider.Sqlite, ConnectionString = connection });
            viewModel.PermissionConfirmation = () => true;
            if (!viewModel.HasPendingPreparation) throw new InvalidOperationException("Action recovery did not survive restart.");
            await viewModel.RestorePreparation.RunAsync();
            if (viewModel.HasPendingPreparation) throw new InvalidOperationException("Could not restore action: " + viewModel.Message);
            // The with expression copies the plan, adding a fresh-login requirement and the claim
            // name to compare.
            var explicitManual = plan with { RequireFreshLogin = true, JwtClaim = "permissions" };
            // Builds a base64url JWT payload by stripping padding and swapping + and / for - and
            // _, with permissions "4" matching ValueJson and an expiry one hour ahead.
            var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new { permissions = "4", exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() })))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            viewModel.Identities.Add(new() { Alias = "manual-role", Kind = AuthKind.Bearer, Secret = "e30." + payload + ".signature" });
            await viewModel.ApplyGuidedPermissionsAsync(permissions with { Preparation = explicitManual }, explicitManual, "manual-role");
            using (var db = new SqliteConnection(connection))
            {
                db.Open();
                using var command = db.CreateCommand();
                command.CommandText = "SELECT permissions FROM account WHERE id=1";
                // The row must read 4 even though the token already carries that claim, so an
                // explicit manual plan still writes the database.
                if (Convert.ToInt64(command.ExecuteScalar()) != 4L) throw new InvalidOperationException("Explicit manual permissions were skipped because a matching JWT exists.");
            }
            if (!viewModel.Message.Contains("verified successfully")) throw new InvalidOperationException("Permission success feedback is missing.");
            // Restores again so the final query can check for the original value.
            await viewModel.RestorePreparation.RunAsync();
        }
        using (var db = new SqliteConnection(connection))
        {
            db.Open();
            using var command = db.CreateCommand();
            command.CommandText = "SELECT permissions FROM account WHERE id=1";
            // SQLite returns INTEGER columns as Int64, which is why the result is cast to long.
            if ((long)command.ExecuteScalar()! != 15) throw new InvalidOperationException("Action restoration lost the original permission value.");
        }
    }
}
