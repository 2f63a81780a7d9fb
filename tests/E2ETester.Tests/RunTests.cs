using System.Text;
using System.Text.Json;
using E2ETester.Application;
using E2ETester.Core;
using E2ETester.Infrastructure;

namespace E2ETester.Tests;

public class RunTests
{
    static readonly IdentitySession Tester = new("tester", AuthKind.Bearer, "tok-123");

    static TestCase Case(string id, RequestDefinition request, params Assertion[] checks) => new() { Id = id, Title = id, Request = request, Assertions = [.. checks] };

    [Fact]
    public async Task A_sent_case_records_request_evidence_response_checks_verdict_and_changes()
    {
        using var api = new TestApi((request, body, response) => TestApi.Reply(response, 201, "{\"id\":7,\"echo\":" + Encoding.UTF8.GetString(body) + "}"));
        using var store = new SqliteRunStore(Directory.CreateTempSubdirectory("run").FullName);
        var coordinator = new RunCoordinator(store, new HttpTransport(1_000_000));
        var test = Case("create", new RequestDefinition { Method = "POST", Url = "/orders", IdentityRef = "tester", SendBody = true, Body = "{\"sku\":\"A\"}",
            Query = [new() { Name = "dry run", Value = "no" }], Headers = [new() { Name = "X-Trace", Value = "1" }] },
            new Assertion { Expected = "201" }, new Assertion { Kind = CheckKind.JsonEquals, Selector = "/echo/sku", Expected = "\"A\"" });
        var run = await coordinator.StartAsync(new TestPackage { Cases = [test] }, api.BaseUrl);
        var draft = PackageJson.Clone(test.Request);
        draft.Headers[0].Value = "2";

        var attempt = await coordinator.ExecuteAsync(run, test, draft, test.Assertions, Tester, default);
        Assert.Equal((AttemptState.Completed, Verdict.Pass), (attempt.State, attempt.Verdict));
        Assert.Equal(api.BaseUrl + "/orders", attempt.EffectiveUrl);
        var sent = Assert.Single(attempt.Response!.Requests);
        Assert.Equal(api.BaseUrl + "/orders?dry%20run=no", sent.Url);
        Assert.Equal(["Bearer tok-123"], sent.Headers["Authorization"]);
        Assert.Equal("{\"sku\":\"A\"}", sent.Body);
        Assert.Equal(["application/json"], sent.Headers["Content-Type"]);
        Assert.Equal("2", api.Received[0].Headers["X-Trace"]);
        Assert.All(attempt.Checks, c => Assert.Equal(Verdict.Pass, c.Verdict));
        var change = Assert.Single(attempt.Changes);
        Assert.Equal(($"headers.{test.Request.Headers[0].Id}.value", "1", "2"), (change.Path, change.Original, change.Current));
        Assert.Null(attempt.Request.SessionScope);
        // The attempt is on disk with its evidence.
        var stored = (await store.LoadAsync(run.Id))!.Attempts.Single();
        Assert.Equal(ManualAssessments.EvidenceHash(attempt), ManualAssessments.EvidenceHash(stored));
    }

    [Fact]
    public async Task A_send_is_refused_for_the_wrong_identity_or_a_finished_run()
    {
        using var store = new SqliteRunStore(Directory.CreateTempSubdirectory("run").FullName);
        var coordinator = new RunCoordinator(store, new HttpTransport(1_000));
        var test = Case("a", new RequestDefinition { IdentityRef = "tester" });
        var run = await coordinator.StartAsync(new TestPackage { Cases = [test] }, "http://127.0.0.1:9");
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.ExecuteAsync(run, test, test.Request, [], new IdentitySession("other", AuthKind.Bearer, "x"), default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.ExecuteAsync(run, test, test.Request, [], Tester with { Secret = "" }, default));
        run.FinishedAt = DateTimeOffset.UtcNow;
        await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.ExecuteAsync(run, test, test.Request, [], Tester, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => coordinator.StartAsync(new TestPackage(), "https://user:pw@h.test"));
        Assert.Empty(run.Attempts);
    }

    [Fact]
    public async Task Redirects_are_followed_and_cookies_kept_per_run()
    {
        using var api = new TestApi(async (request, body, response) =>
        {
            if (request.Url!.AbsolutePath == "/login") { response.AppendHeader("Set-Cookie", "session=s-42; Path=/"); response.Redirect("/home"); response.StatusCode = 303; return; }
            await TestApi.Reply(response, 200, "{\"cookie\":\"" + request.Headers["Cookie"] + "\"}");
        });
        using var store = new SqliteRunStore(Directory.CreateTempSubdirectory("run").FullName);
        var coordinator = new RunCoordinator(store, new HttpTransport(1_000_000));
        var login = Case("login", new RequestDefinition { Method = "POST", Url = "/login", SendBody = true, Body = "{}", FollowRedirects = true, UseCookies = true }, new Assertion());
        var again = Case("again", new RequestDefinition { Url = "/again", UseCookies = true }, new Assertion { Kind = CheckKind.JsonEquals, Selector = "/cookie", Expected = "\"session=s-42\"" });
        var none = new IdentitySession("none", AuthKind.None);
        var run = await coordinator.StartAsync(new TestPackage { Cases = [login, again] }, api.BaseUrl);

        var first = await coordinator.ExecuteAsync(run, login, login.Request, login.Assertions, none, default);
        Assert.Equal(Verdict.Pass, first.Verdict);
        var hop = Assert.Single(first.Response!.Redirects);
        Assert.Equal((303, api.BaseUrl + "/login", api.BaseUrl + "/home"), (hop.StatusCode, hop.Url, hop.Location));
        Assert.Equal(["POST", "GET"], first.Response.Requests.Select(r => r.Method));
        Assert.False(first.Response.Requests[1].HasBody);
        Assert.Equal(Verdict.Pass, (await coordinator.ExecuteAsync(run, again, again.Request, again.Assertions, none, default)).Verdict);
        // Another run starts with an empty jar.
        var other = await coordinator.StartAsync(run.Package, api.BaseUrl);
        Assert.Equal(Verdict.Fail, (await coordinator.ExecuteAsync(other, again, again.Request, again.Assertions, none, default)).Verdict);
    }

    [Fact]
    public async Task Form_and_multipart_bodies_are_sent_as_their_parts()
    {
        using var api = new TestApi((request, body, response) => TestApi.Reply(response, 200, "ok", "text/plain"));
        var transport = new HttpTransport(1_000_000);
        var none = new IdentitySession("none", AuthKind.None);
        var form = new RequestDefinition { Method = "POST", SendBody = true, BodyKind = RequestBodyKind.FormUrlEncoded, Parts = [new() { Name = "a b", Value = "1&2" }, new() { Name = "off", Value = "x", Enabled = false }] };
        var sentForm = await transport.SendAsync(form, new Uri(api.BaseUrl + "/form"), none, default);
        Assert.Equal("a+b=1%262", Encoding.UTF8.GetString(api.Received[0].Body));
        Assert.Equal(["application/x-www-form-urlencoded"], sentForm.Requests[0].Headers["Content-Type"]);

        var multipart = form with { BodyKind = RequestBodyKind.Multipart, Parts = [new() { Name = "note", Value = "hi" }, new() { Name = "file", FileName = "a.bin", Binary = true, Value = Convert.ToBase64String([0, 255, 1]) }] };
        var sentMultipart = await transport.SendAsync(multipart, new Uri(api.BaseUrl + "/upload"), none, default);
        var received = api.Received[1].Body;
        Assert.StartsWith("multipart/form-data; boundary=", api.Received[1].Headers["Content-Type"]);
        Assert.Contains("name=note", Encoding.UTF8.GetString(received));
        Assert.Contains("filename=a.bin", Encoding.UTF8.GetString(received));
        Assert.Equal("base64", sentMultipart.Requests[0].BodyEncoding);
        Assert.Equal(received, Convert.FromBase64String(sentMultipart.Requests[0].Body));
        Assert.Equal(("text", "ok"), (sentMultipart.BodyEncoding, sentMultipart.Body));
    }

    [Fact]
    public async Task A_large_response_is_truncated_and_binary_bodies_are_base64()
    {
        using var api = new TestApi((request, body, response) => request.Url!.AbsolutePath == "/big"
            ? TestApi.Reply(response, 200, "{\"data\":\"" + new string('x', 500) + "\"}")
            : TestApi.Reply(response, 200, "\u00ff\u00fe", "application/octet-stream"));
        var transport = new HttpTransport(100);
        var none = new IdentitySession("none", AuthKind.None);
        var big = await transport.SendAsync(new RequestDefinition(), new Uri(api.BaseUrl + "/big"), none, default);
        Assert.True(big.Truncated);
        Assert.Equal(100, big.CapturedBytes);
        Assert.Equal(Verdict.Inconclusive, Assertions.Evaluate([new Assertion { Kind = CheckKind.JsonExists, Selector = "/data" }], big)[0].Verdict);
        var binary = await transport.SendAsync(new RequestDefinition(), new Uri(api.BaseUrl + "/bin"), none, default);
        Assert.Equal("base64", binary.BodyEncoding);
        Assert.Equal(Encoding.UTF8.GetBytes("\u00ff\u00fe"), Convert.FromBase64String(binary.Body));
    }

    [Fact]
    public async Task Cancelling_a_send_marks_the_attempt_cancelled_and_a_timeout_is_an_error()
    {
        using var api = new TestApi(async (request, body, response) => { await Task.Delay(5_000); await TestApi.Reply(response, 200, "{}"); });
        using var store = new SqliteRunStore(Directory.CreateTempSubdirectory("run").FullName);
        var coordinator = new RunCoordinator(store, new HttpTransport(1_000));
        var slow = Case("slow", new RequestDefinition { Url = "/slow", IdentityRef = "tester" }, new Assertion());
        var run = await coordinator.StartAsync(new TestPackage { Cases = [slow] }, api.BaseUrl);
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var attempt = await coordinator.ExecuteAsync(run, slow, slow.Request, slow.Assertions, Tester, cancel.Token);
        Assert.Equal((AttemptState.Cancelled, Verdict.Inconclusive, "cancelled"), (attempt.State, attempt.Verdict, attempt.Response!.ErrorCode));
        Assert.Single(attempt.Response.Requests);

        var timedOut = await new HttpTransport(1_000).SendAsync(new RequestDefinition { TimeoutSeconds = 1 }, new Uri(api.BaseUrl + "/slow"), Tester, default);
        Assert.Equal("timeout", timedOut.ErrorCode);
        var refused = await new HttpTransport(1_000).SendAsync(new RequestDefinition(), new Uri("http://127.0.0.1:9/"), Tester, default);
        Assert.Equal("transport_error", refused.ErrorCode);
    }

    [Fact]
    public async Task A_manual_assessment_overrides_while_the_evidence_is_unchanged()
    {
        using var api = new TestApi((request, body, response) => TestApi.Reply(response, 200, "{}"));
        using var store = new SqliteRunStore(Directory.CreateTempSubdirectory("run").FullName);
        var coordinator = new RunCoordinator(store, new HttpTransport(1_000));
        var test = Case("a", new RequestDefinition { IdentityRef = "tester" }, new Assertion());
        var run = await coordinator.StartAsync(new TestPackage { Cases = [test] }, api.BaseUrl);
        var attempt = await coordinator.ExecuteAsync(run, test, test.Request, test.Assertions, Tester, default);

        var assessment = await coordinator.AssessAsync(run, attempt, " Ann ", Verdict.Fail, "Wrong currency shown");
        Assert.Equal(("Ann", Verdict.Pass), (assessment.Reviewer, assessment.AutomatedVerdict));
        Assert.Equal(Verdict.Fail, Outcomes.ForAttempt(attempt));
        Assert.Equal(Verdict.Fail, Outcomes.ForAttempt((await store.LoadAsync(run.Id))!.Attempts[0]));
        await Assert.ThrowsAsync<InvalidDataException>(() => coordinator.AssessAsync(run, attempt, "Ann", Verdict.Pass, "  "));
        // Evidence that changes afterwards makes the assessment stale.
        attempt.Response = attempt.Response! with { Body = "{\"changed\":true}" };
        Assert.Equal(Verdict.Pass, Outcomes.ForAttempt(attempt));
    }

    [Fact]
    public async Task A_resumed_run_marks_a_running_attempt_interrupted_without_sending_it_and_history_lists_newest_first()
    {
        using var api = new TestApi((request, body, response) => TestApi.Reply(response, 200, "{}"));
        var workspace = Directory.CreateTempSubdirectory("run").FullName;
        using (var store = new SqliteRunStore(workspace))
        {
            await store.SaveAsync(new TestRun { Id = "old", StartedAt = DateTimeOffset.UtcNow.AddDays(-1), FinishedAt = DateTimeOffset.UtcNow, Package = new TestPackage { Title = "Old" } });
            await store.SaveAsync(new TestRun { Id = "open", BaseUrl = api.BaseUrl, Package = new TestPackage { Title = "Open", Cases = [new TestCase { Id = "a" }] },
                Attempts = [new Attempt { CaseId = "a", State = AttemptState.Running, Verdict = Verdict.Pass }] });
            Assert.Throws<IOException>(() => new SqliteRunStore(workspace));
        }
        using (var store = new SqliteRunStore(workspace))
        {
            Assert.Equal(["open", "old"], (await store.ListAsync()).Select(r => r.Id));
            Assert.Equal([("old", "Old")], (await store.ListAsync(1, 5)).Select(r => (r.Id, r.Title)));
            Assert.Null((await store.ListAsync()).First().FinishedAt);
            Assert.Null(await store.LoadAsync("missing"));
            var run = (await new RunCoordinator(store, new HttpTransport(1_000)).ResumeAsync("open"))!;
            var attempt = run.Attempts.Single();
            Assert.Equal((AttemptState.Interrupted, Verdict.Inconclusive, "interrupted"), (attempt.State, attempt.Verdict, attempt.Response!.ErrorCode));
            Assert.Equal(AttemptState.Interrupted, (await store.LoadLatestAsync())!.Attempts[0].State);
            Assert.Empty(api.Received);
        }
    }
}
