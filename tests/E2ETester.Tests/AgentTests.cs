using System.Text.Json;
using System.Xml.Linq;
using E2ETester.Application;
using E2ETester.Core;
using E2ETester.Infrastructure;

namespace E2ETester.Tests;

public class AgentTests
{
    static TestApi Api() => new((request, body, response) => request.Url!.AbsolutePath switch
    {
        "/ok" => TestApi.Reply(response, 200, "{\"id\":5}"),
        _ => TestApi.Reply(response, 404, "{}")
    });

    static TestCase Case(string id, string url, string identity = "none", params DatabaseCheck[] checks) => new()
    {
        Id = id, Title = id, Request = new RequestDefinition { Url = url, IdentityRef = identity }, Assertions = [new Assertion()], DatabaseChecks = [.. checks]
    };

    static AgentConfiguration Configuration(TestApi api, bool authoring = false) => new()
    {
        Workspace = Directory.CreateTempSubdirectory("agent").FullName, AllowedBaseUrls = [api.BaseUrl + "/"], AllowHttp = true, AllowAuthoring = authoring
    };

    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, PackageJson.Options);

    [Fact]
    public async Task A_headless_run_writes_four_reports_with_pass_fail_database_and_error_cases()
    {
        using var api = Api();
        var profile = DatabaseTests.Profile(DatabaseProvider.Sqlite);
        var table = await DatabaseTests.Table(profile, "id INTEGER, state TEXT", "(5, 'created')");
        var variable = "E2E_TEST_SQLITE_" + Guid.NewGuid().ToString("N");
        Environment.SetEnvironmentVariable(variable, profile.ConnectionString);
        var query = new QueryDefinition { Id = "state", ConnectionRef = "db", Sql = $"SELECT state FROM {table} WHERE id = @id", Parameters = [new() { Name = "id", Type = ParameterType.Int64, Value = "{{response./id}}" }] };
        var package = new TestPackage
        {
            Title = "Headless", Queries = [query],
            Cases = [Case("pass", "/ok"), Case("fail", "/missing"), Case("db", "/ok", "none", new DatabaseCheck { QueryId = "state", Kind = DatabaseCheckKind.ScalarEquals, Column = "state", ExpectedJson = "\"created\"" }), Case("blocked", "/ok", "unknown-user")]
        };
        var config = Configuration(api) with { AllowSavedQueries = true, SavedQueries = [query], Databases = [new AgentDatabase("db", DatabaseProvider.Sqlite, variable)] };
        var output = Directory.CreateTempSubdirectory("headless").FullName;

        var run = await HeadlessRunner.RunAsync(package, config, api.BaseUrl, output, default);
        Assert.Null(run.FinishedAt);
        Assert.Equal(["diagnostics.json", "junit.xml", "report.html", "report.json"], Directory.GetFiles(output).Select(Path.GetFileName).Order());
        var junit = XDocument.Load(Path.Combine(output, "junit.xml")).Descendants("testcase").ToDictionary(t => (string)t.Attribute("name")!);
        Assert.Empty(junit["pass"].Elements());
        Assert.Empty(junit["db"].Elements());
        Assert.Equal("failure", junit["fail"].Elements().Single().Name);
        Assert.Equal("error", junit["blocked"].Elements().Single().Name);
        Assert.Contains("authentication_required", (string)junit["blocked"].Elements().Single().Attribute("message")!);
        using var diagnostics = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "diagnostics.json")));
        Assert.Equal(["blocked"], diagnostics.RootElement.GetProperty("issues").EnumerateObject().Select(p => p.Name));
        Assert.Equal(Verdict.Pass, run.Attempts.Single(a => a.CaseId == "db").Verdict);
        Assert.Equal(Verdict.Inconclusive, run.Attempts.Single(a => a.CaseId == "blocked").Verdict);
        Assert.Equal(run.Id, JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "report.json"))).RootElement.GetProperty("reportId").GetString());
    }

    [Fact]
    public async Task An_execution_id_sends_once_and_reports_its_operation_state()
    {
        using var api = Api();
        await using var workspace = new AgentWorkspace(Configuration(api));
        var run = await workspace.StartAsync(PackageJson.Write(new TestPackage { Cases = [Case("a", "/ok")] }), api.BaseUrl);
        var id = Json(await workspace.PrepareAsync(run.Id, "a")).GetProperty("executionId").GetString()!;
        Assert.Equal("prepared", Json(await workspace.OperationAsync(id)).GetProperty("state").GetString());
        await workspace.ExecuteAsync(id);
        string? state;
        while ((state = Json(await workspace.OperationAsync(id)).GetProperty("state").GetString()) == "running") await Task.Delay(20);
        Assert.Equal("finished", state);
        Assert.Equal("finished", Json(await workspace.ExecuteAsync(id)).GetProperty("state").GetString());
        Assert.Single(api.Received);
        var attempt = (await workspace.GetRunAsync(run.Id)).Attempts.Single();
        Assert.Equal((id, Verdict.Pass, AuthKind.None), (attempt.ExecutionId, attempt.Verdict, attempt.AuthKind));
        Assert.False(attempt.Response!.Requests[0].Headers.ContainsKey("Authorization"));
        await workspace.AssessAsync(run.Id, attempt.Id, "Agent reviewer", Verdict.Fail, "Wrong payload");
        await workspace.FinishAsync(run.Id);
        var finished = await workspace.GetRunAsync(run.Id);
        Assert.Equal(Verdict.Fail, Outcomes.ForRun(finished));
        Assert.NotNull(finished.FinishedAt);
        await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.PrepareAsync(run.Id, "a"));
    }

    [Fact]
    public async Task Targets_and_permissions_are_refused_by_configuration()
    {
        using var api = Api();
        var config = Configuration(api);
        var package = PackageJson.Write(new TestPackage { Queries = [new QueryDefinition { Id = "q", ConnectionRef = "db" }], Cases = [Case("a", "/ok"), Case("away", "http://elsewhere.test/x"), Case("hop", "/ok") with { Request = new RequestDefinition { Url = "/ok", FollowRedirects = true } }] });
        await using (var workspace = new AgentWorkspace(config))
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.StartAsync(package, "http://127.0.0.1:9/"));
            var run = await workspace.StartAsync(package, api.BaseUrl);
            Assert.StartsWith("target_not_permitted", (await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.PrepareAsync(run.Id, "away"))).Message);
            Assert.StartsWith("target_not_permitted", (await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.PrepareAsync(run.Id, "hop"))).Message);
            Assert.Equal("authoring_not_permitted", (await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.PrepareAsync(run.Id, "a", PackageJson.Write(new RequestDefinition())))).Message);
            Assert.Equal("authoring_not_permitted", (await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.SavePackageAsync(package))).Message);
            Assert.Equal("query_not_permitted", (await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.QueryAsync(run.Id, "q"))).Message);
            Assert.Equal("preparation_not_permitted", (await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.PrepareEnvironmentAsync(run.Id, "a", Guid.NewGuid().ToString(), default))).Message);
            var id = Json(await workspace.PrepareAsync(run.Id, "a")).GetProperty("executionId").GetString()!;
            await workspace.RecordExecutionIssueAsync(run.Id, "hop", "Not runnable here");
            Assert.StartsWith("stale_preparation", (await Assert.ThrowsAsync<InvalidOperationException>(() => workspace.ExecuteAsync(id))).Message);
        }
        await using (var closed = new AgentWorkspace(config with { AllowHttp = false }))
            Assert.Equal("http_not_permitted", (await Assert.ThrowsAsync<InvalidOperationException>(() => closed.StartAsync(package, api.BaseUrl))).Message);
        Assert.Empty(api.Received);
    }

    [Fact]
    public async Task Authoring_inserts_a_variation_after_its_source_and_keeps_no_secrets_in_the_library()
    {
        using var api = Api();
        var variable = "E2E_TEST_TOKEN_" + Guid.NewGuid().ToString("N");
        Environment.SetEnvironmentVariable(variable, "agent-secret-991");
        await using var workspace = new AgentWorkspace(Configuration(api, authoring: true) with { Identities = [new AgentIdentity("robot", AuthKind.Bearer, variable)] });
        var run = await workspace.StartAsync(PackageJson.Write(new TestPackage { Cases = [Case("a", "/ok"), Case("b", "/ok")] }), api.BaseUrl);
        var variation = await workspace.VariationAsync(run.Id, "a", PackageJson.Write(new RequestDefinition { Url = "/missing", IdentityRef = "robot" }), "a · missing");
        Assert.Equal(["a", variation.Id, "b"], (await workspace.GetRunAsync(run.Id)).Package.Cases.Select(c => c.Id));
        Assert.Equal("a", variation.ParentId);

        await workspace.SavePackageAsync(PackageJson.Write(new TestPackage { Title = "Saved", Cases = [Case("s", "/ok") with { Instructions = "token agent-secret-991" }] }));
        var entry = Assert.Single(await workspace.ListPackagesAsync());
        Assert.Equal("token [REDACTED]", (await workspace.GetPackageAsync(entry.Id))!.Cases[0].Instructions);
    }
}
