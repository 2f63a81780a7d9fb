using System.Text.Json;
using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Tests;

public class BindingTests
{
    static Attempt Sent(string caseId, string body, Verdict verdict = Verdict.Pass, int status = 200) => new()
    {
        CaseId = caseId, State = AttemptState.Completed, Verdict = verdict,
        Response = new ResponseSnapshot { StatusCode = status, Body = body }
    };

    static FixtureSelection Fixture() => DatabaseQueries.SelectFixture(new QueryEvidence
    {
        Result = new QueryResult { Rows = [new() { ["id"] = JsonSerializer.SerializeToElement(7), ["name"] = JsonSerializer.SerializeToElement("a b") }] }
    }, 0);

    [Fact]
    public void Fixture_case_and_response_values_resolve_into_a_request()
    {
        var created = Sent("create", """{"item":{"id":"i-9"}}""");
        var run = new TestRun { Attempts = [created] };
        var template = new RequestDefinition
        {
            Url = "/users/{{fixture.name}}/items/{{case.create./item/id}}", SendBody = true,
            Body = """{"id":"{{fixture.id}}","label":"x"}""",
            Headers = [new() { Name = "X-Id", Value = "{{fixture.id}}" }, new() { Name = "X-Off", Value = "{{fixture.none}}", Enabled = false }]
        };
        var request = ValueBindings.Request(template, Fixture(), run);
        Assert.Equal("/users/a%20b/items/i-9", request.Url);
        Assert.Equal(7, JsonDocument.Parse(request.Body).RootElement.GetProperty("id").GetInt32());
        Assert.Equal("7", request.Headers[0].Value);
        Assert.Equal("{{fixture.none}}", request.Headers[1].Value);
        Assert.Equal(created.Id, request.CaptureSources["create"]);
        Assert.Equal("{{fixture.id}}", JsonDocument.Parse(template.Body).RootElement.GetProperty("id").GetString());
        Assert.Equal("i-9", ValueBindings.Resolve("{{response./item/id}}", null, """{"item":{"id":"i-9"}}""").GetString());
    }

    [Fact]
    public void A_missing_source_is_refused()
    {
        var request = new RequestDefinition { Url = "/items/{{fixture.id}}" };
        Assert.True(ValueBindings.RequiresFixture(request));
        Assert.Throws<InvalidOperationException>(() => ValueBindings.Request(request, null));
        Assert.Throws<InvalidOperationException>(() => ValueBindings.Resolve("{{fixture.missing}}", Fixture()));
        // The latest attempt of a source case must have passed; a failed one supplies nothing.
        var run = new TestRun { Attempts = [Sent("create", """{"id":1}""", Verdict.Fail)] };
        Assert.Throws<InvalidOperationException>(() => ValueBindings.Resolve("{{case.create./id}}", null, run: run));
        Assert.Throws<InvalidOperationException>(() => ValueBindings.Resolve("{{response./absent}}", null, """{"id":1}"""));
        Assert.Throws<InvalidDataException>(() => ValueBindings.Resolve("{{fixture.id}}/x", Fixture()));
        Assert.Throws<InvalidDataException>(() => ValueBindings.Request(new RequestDefinition { Url = "/x/{{fixture.id" }, Fixture()));
    }

    [Fact]
    public void Guided_actions_take_the_newest_2xx_attempt_that_supplies_the_values()
    {
        var good = Sent("create", """{"id":"first"}""");
        var noId = Sent("create", """{"other":1}""");
        var failed = Sent("create", """{"id":"rejected"}""", Verdict.Fail, 409);
        var run = new TestRun { Attempts = [good, noId, failed] };
        var action = new RequestDefinition { Method = "DELETE", Url = "/items/{{case.create./id}}" };
        Assert.Equal(good.Id, GuidedActionBindings.Defaults(action, run)["create"]);
        Assert.Equal("/items/first", GuidedActionBindings.Resolve(action, run).Url);
        // A chosen attempt need only be a complete response, whatever its verdict.
        Assert.Equal("/items/rejected", GuidedActionBindings.Resolve(action, run, new Dictionary<string, string> { ["create"] = failed.Id }).Url);
        Assert.Throws<InvalidOperationException>(() => GuidedActionBindings.Resolve(action, new TestRun()));
    }
}
