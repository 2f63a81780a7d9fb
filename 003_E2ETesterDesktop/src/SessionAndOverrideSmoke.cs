/*
 * Runs two checks from start to finish against real components in a fresh temporary folder. Three
 * MainViewModel instances, each with its own workspace folder, share one sessions directory, so
 * anything the later ones see must have come back from the remembered-session store. The first
 * half saves bearer identities, reopens them and checks how long they are kept. The second half
 * runs a two-case package against a local HttpListener with Run anyway set. It then checks the URL
 * the server received and the audit left on the attempt. Any failed check throws
 * InvalidOperationException.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Desktop;

/// <summary>
/// End-to-end smoke for the two guarantees a UI flow review could not settle: snapshot
/// bearer tokens survive a restart (and stay bounded), and "Run anyway" reaches the API with
/// the edited request rather than re-preparing the same values.
/// </summary>
internal static class SessionAndOverrideSmoke {
    internal static async Task RunAsync() {
        // A GUID folder keeps repeated runs from reading each other's sessions.
        string root = Path.Combine(Path.GetTempPath(), "E2E-session-override",
            Guid.NewGuid().ToString("N"));
        string sessions = Path.Combine(root, "sessions");

        // A structurally valid JWT whose exp is two hours out: retention must persist it.
        DateTimeOffset jwtExpiry = DateTimeOffset.UtcNow.AddHours(2);
        // The payload is made base64url by dropping '=' padding and swapping '+' and '/'. Its exp
        // is in Unix seconds, so the round-trip check below compares whole seconds.
        string jwt = "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $"{{\"exp\":{jwtExpiry.ToUnixTimeSeconds()}}}")).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".test";

        // Each using block disposes the view model before the next one opens, which stands in for
        // a restart.
        using (MainViewModel first = new(Path.Combine(root, "first"), sessions)) {
            first.LoadNewSuite();
            IdentityEditor declared = first.Identities.Single(i => i.Alias == "cloud-user");
            first.SelectedIdentity = declared;
            declared.Kind = AuthKind.Bearer;
            declared.Secret = jwt;
            first.RememberIdentity(declared);
            IdentityEditor fresh = first.CreateIdentity("cloud-clientadmin");
            fresh.Kind = AuthKind.Bearer;
            fresh.Secret = "new-permissions-token";
            first.RememberIdentity(fresh);
            first.RememberIdentity(fresh); // still one row
            // After the three RememberIdentity calls, the first workspace's list must hold no
            // snapshot-flagged identity.
            if (first.Identities.Any(i => i.IsSnapshot))
                throw new InvalidOperationException("Token snapshots were overwritten or duplicated.");
        }

        // The workspace folder differs from the first, so a match here can only come from the
        // shared sessions directory.
        using (MainViewModel second = new(Path.Combine(root, "second"), sessions)) {
            second.LoadNewSuite();
            if (!second.Identities.Any(i => i.Alias == "cloud-user" && i.Secret == jwt) ||
                !second.Identities.Any(i => i.Alias == "cloud-clientadmin" && i.Secret == "new-permissions-token"))
                throw new InvalidOperationException(
                    "Saved permission identities did not survive workspace restart.");

            // Single also fails if the JWT was stored twice.
            DateTimeOffset? expiryRoundTrip = second.Identities
                .Single(i => i.Secret == jwt).ExpiresAt;
            if (expiryRoundTrip?.ToUnixTimeSeconds() != jwtExpiry.ToUnixTimeSeconds())
                throw new InvalidOperationException("JWT expiry was not retained.");
        }

        // Bearer-token snapshots are opaque, so retention is BOUNDED from capture
        // instead of extended by every read (24 hours). Exercise the store directly.
        RememberedSessions store = new(sessions);
        RememberedIdentity fallback = store.Read()
            .Single(s => s.Secret == "new-permissions-token");
        // A second Read must return the same expiry. That expiry must equal capture time plus 24
        // hours: a token captured at 10:00 keeps expiring at 10:00 the next day, whenever it is
        // read.
        DateTimeOffset? expiryBeforeRead = store.Read()
            .Single(s => s.Secret == fallback.Secret).ExpiresAt;
        if (expiryBeforeRead != fallback.ExpiresAt
            || expiryBeforeRead != fallback.CapturedAt + TimeSpan.FromHours(24))
            throw new InvalidOperationException("Opaque bearer retention extends on every read.");

        // Backdate the expiry and confirm an expired snapshot stops being useful.
        store.Update(items => {
            // Every stored entry is rewritten with an expiry one second in the past, so Read must
            // return an empty list.
            for (int i = 0; i < items.Count; i++)
                items[i] = items[i] with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1) };
        });
        if (store.Read().Count != 0)
            throw new InvalidOperationException("Expired snapshots were retained.");

        // ---------------- Run anyway over loopback ----------------
        using TcpListener port = new(IPAddress.Loopback, 0);
        // Binding to port 0 gets a free port number, and stopping frees it for HttpListener to
        // take.
        port.Start();
        int portNumber = ((IPEndPoint)port.LocalEndpoint).Port;
        port.Stop();
        string baseUrl = $"http://127.0.0.1:{portNumber}";

        using HttpListener host = new();
        // HttpListener prefixes must end with '/'.
        host.Prefixes.Add(baseUrl + "/");
        host.Start();

        TestCase source = new() { Id = "source", Request = new RequestDefinition { Url = "/source" } };
        // The target's URL depends on a value from the source case, which the prompt below must
        // supply.
        TestCase target = new() {
            Id = "target",
            Request = new RequestDefinition { Url = "/items/{{case.source./token}}" },
            Assertions = [new Assertion()]
        };
        TestPackage package = new() { BaseUrl = baseUrl, Cases = [source, target] };
        string file = Path.Combine(root, "suite.jsee");
        // The package goes through a file so the view model loads it the way a user would.
        File.WriteAllText(file, PackageJson.Write(package));

        using MainViewModel bench = new(Path.Combine(root, "override"), sessions);
        bench.OpenPackageFile(file);
        bench.SelectedCase = bench.Cases.Single(c => c.Baseline.Id == target.Id);

        // No prompt helper registered (no UI), so the missing binding must be entered too.
        bench.RunAnywayConfirmation = () => true;
        // The prompt must be asked for exactly the one unresolved expression, and it answers with
        // a JSON string.
        bench.ManualBindingInput = expressions => {
            if (!expressions.SequenceEqual(new[] { "{{case.source./token}}" }))
                throw new InvalidOperationException("Missing binding prompt was incorrect.");
            return new Dictionary<string, JsonElement> {
                [expressions[0]] = JsonSerializer.SerializeToElement("verified-id")
            };
        };
        bench.RunAnyway = true;

        Task<HttpListenerContext> receive = host.GetContextAsync();
        Task run = bench.Send.RunAsync();
        // The first request to arrive must be the target's. If nothing arrives within ten seconds,
        // WaitAsync throws.
        HttpListenerContext context = await receive.WaitAsync(TimeSpan.FromSeconds(10));
        if (context.Request.RawUrl != "/items/verified-id")
            throw new InvalidOperationException("Manual override did not reach the API.");
        // Closing the response lets the pending send finish.
        context.Response.StatusCode = 200;
        context.Response.Close();
        await run;

        // A pass also requires RunAnyway to be cleared after the send. The attempt must log
        // changes for both the skipped prerequisites and the rewritten URL.
        if (bench.SelectedAttempt?.Verdict != Verdict.Pass || bench.RunAnyway ||
            !bench.SelectedAttempt.Changes.Any(c => c.Path == "execution.prerequisites") ||
            !bench.SelectedAttempt.Changes.Any(c => c.Path == "url"))
            throw new InvalidOperationException(
                "Run anyway was blocked or not audited: " + bench.Message);
    }
}
