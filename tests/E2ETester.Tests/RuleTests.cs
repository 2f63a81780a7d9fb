using System.Text.Json;
using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Tests;

public class RuleTests
{
    static readonly ResponseSnapshot Response = new()
    {
        StatusCode = 201, DurationMs = 40, Headers = new() { ["Content-Type"] = ["application/json"], ["X-Tag"] = ["a", "b"] },
        Body = """{"items":[{"id":1},{"id":2}],"total":2.5,"name":"box"}"""
    };

    [Theory]
    [InlineData(CheckKind.Status, "", "201", Verdict.Pass)]
    [InlineData(CheckKind.Status, "", "200", Verdict.Fail)]
    [InlineData(CheckKind.StatusIn, "", "[200,201]", Verdict.Pass)]
    [InlineData(CheckKind.BodyContains, "", "\"box\"", Verdict.Pass)]
    [InlineData(CheckKind.JsonEquals, "/items/1", "{\"id\":2}", Verdict.Pass)]
    [InlineData(CheckKind.JsonEquals, "/items/5", "1", Verdict.Fail)]
    [InlineData(CheckKind.HeaderEquals, "x-tag", "a, b", Verdict.Pass)]
    [InlineData(CheckKind.HeaderExists, "X-Missing", "", Verdict.Fail)]
    [InlineData(CheckKind.JsonExists, "/name", "", Verdict.Pass)]
    [InlineData(CheckKind.JsonGreaterThan, "/total", "2", Verdict.Pass)]
    [InlineData(CheckKind.JsonLessThan, "/name", "2", Verdict.Fail)]
    [InlineData(CheckKind.JsonArrayCount, "/items", "2", Verdict.Pass)]
    [InlineData(CheckKind.DurationLessThan, "", "40", Verdict.Fail)]
    [InlineData(CheckKind.BodyNotEmpty, "", "", Verdict.Pass)]
    [InlineData(CheckKind.JsonSchema, "", "{\"type\":\"object\",\"required\":[\"items\"]}", Verdict.Pass)]
    [InlineData(CheckKind.JsonSchema, "", "{\"properties\":{\"name\":{\"type\":\"number\"}}}", Verdict.Fail)]
    public void Each_check_kind_is_evaluated(CheckKind kind, string selector, string expected, Verdict verdict)
    {
        var result = Assert.Single(Assertions.Evaluate([new Assertion { Id = "a", Kind = kind, Selector = selector, Expected = expected }], Response));
        Assert.Equal(("a", verdict), (result.Id, result.Verdict));
    }

    [Fact]
    public void Incomplete_or_binary_bodies_leave_body_checks_inconclusive()
    {
        var json = new Assertion { Kind = CheckKind.JsonExists, Selector = "/id" };
        Assert.Equal(Verdict.Inconclusive, Assertions.Evaluate([json], Response with { Truncated = true })[0].Verdict);
        Assert.Equal(Verdict.Inconclusive, Assertions.Evaluate([json], Response with { BodyEncoding = "base64" })[0].Verdict);
        Assert.Equal(Verdict.Inconclusive, Assertions.Evaluate([new Assertion()], new ResponseSnapshot { ErrorCode = "timeout" })[0].Verdict);
        Assert.Equal(Verdict.Fail, Assertions.Evaluate([json], Response with { Body = "not json" })[0].Verdict);
        // Status checks still read a truncated response.
        Assert.Equal(Verdict.Pass, Assertions.Evaluate([new Assertion { Expected = "201" }], Response with { Truncated = true })[0].Verdict);
        // A check marked optional cannot make the attempt pass on its own.
        Assert.Equal(Verdict.Inconclusive, Outcomes.Evaluate(Assertions.Evaluate([new Assertion { Expected = "201", Required = false }], Response)));
    }

    [Fact]
    public void Preparation_plans_are_validated_before_anything_changes()
    {
        Preparations.Validate(new PreparationPlan { Table = "dbo.accounts" });
        Assert.Throws<InvalidDataException>(() => Preparations.Validate(new PreparationPlan { Table = "accounts; drop" }));
        Assert.Throws<InvalidDataException>(() => Preparations.Validate(new PreparationPlan { Table = "a", ValueColumn = "s.permissions" }));
        Assert.Throws<InvalidDataException>(() => Preparations.Validate(new PreparationPlan { Table = "a", ValueJson = "{\"x\":1}" }));
        Assert.Throws<InvalidDataException>(() => Preparations.Validate(new PreparationPlan { Table = "a", KeyJson = "null" }));
        Assert.Throws<InvalidDataException>(() => Preparations.Validate(new PreparationPlan { Table = "a", Flags = [new("Read", -1)] }));
        var api = new PreparationPlan { Kind = PreparationKind.ApiValue, CaptureRequest = new() { Url = "/users/1" }, UpdateRequest = new() { Method = "PATCH", Url = "/users/1", SendBody = true, Body = "{\"permissions\":{{valueJson}}}" } };
        Preparations.Validate(api);
        Assert.Throws<InvalidDataException>(() => Preparations.Validate(api with { CaptureRequest = new() { Method = "POST" } }));
        Assert.Throws<InvalidDataException>(() => Preparations.Validate(api with { UpdateRequest = new() { Method = "PATCH", SendBody = true, Body = "{}" } }));
        Assert.Throws<InvalidDataException>(() => Preparations.Validate(api with { ValuePointer = "permissions" }));
        Assert.True(Preparations.Equal("1.0", "1"));
        Assert.False(Preparations.Equal("\"1\"", "1"));
    }

    [Theory]
    [InlineData(DatabaseCheckKind.RowCount, "", "2", Verdict.Pass)]
    [InlineData(DatabaseCheckKind.RowExists, "", "1", Verdict.Pass)]
    [InlineData(DatabaseCheckKind.RowAbsent, "", "1", Verdict.Fail)]
    [InlineData(DatabaseCheckKind.ScalarEquals, "n", "1", Verdict.Fail)]
    public void Database_checks_are_assessed_against_the_rows(DatabaseCheckKind kind, string column, string expected, Verdict verdict)
    {
        var rows = new QueryEvidence { Result = new QueryResult { Rows = [new() { ["n"] = JsonSerializer.SerializeToElement(1) }, new() { ["n"] = JsonSerializer.SerializeToElement(2) }] } };
        Assert.Equal(verdict, DatabaseQueries.Assess(new DatabaseCheck { Kind = kind, Column = column, ExpectedJson = expected }, rows).Verdict);
    }

    [Fact]
    public void Scalar_database_checks_compare_one_row_and_incomplete_evidence_is_inconclusive()
    {
        QueryEvidence One(JsonElement value) => new() { Result = new QueryResult { Rows = [new() { ["n"] = value }] } };
        var five = One(JsonSerializer.SerializeToElement(5));
        Assert.Equal(Verdict.Pass, DatabaseQueries.Assess(new DatabaseCheck { Kind = DatabaseCheckKind.ScalarNotEquals, Column = "n", ExpectedJson = "4" }, five).Verdict);
        Assert.Equal(Verdict.Pass, DatabaseQueries.Assess(new DatabaseCheck { Kind = DatabaseCheckKind.ScalarGreaterThan, Column = "n", ExpectedJson = "4.5" }, five).Verdict);
        Assert.Equal(Verdict.Fail, DatabaseQueries.Assess(new DatabaseCheck { Kind = DatabaseCheckKind.ScalarLessThan, Column = "n", ExpectedJson = "5" }, five).Verdict);
        Assert.Equal(Verdict.Inconclusive, DatabaseQueries.Assess(new DatabaseCheck { Kind = DatabaseCheckKind.ScalarGreaterThan, Column = "n", ExpectedJson = "4" }, One(JsonSerializer.SerializeToElement("5"))).Verdict);
        Assert.Equal(Verdict.Inconclusive, DatabaseQueries.Assess(new DatabaseCheck { Kind = DatabaseCheckKind.ScalarEquals, Column = "missing" }, five).Verdict);
        Assert.Equal(Verdict.Inconclusive, DatabaseQueries.Assess(new DatabaseCheck(), five with { Result = new QueryResult { Truncated = true } }).Verdict);
        Assert.Throws<InvalidDataException>(() => DatabaseQueries.Validate(new QueryDefinition { Parameters = [new() { Name = "@id" }, new() { Name = "ID" }] }));
        Assert.Throws<InvalidDataException>(() => DatabaseQueries.Validate(new QueryDefinition { RowLimit = 10_001 }));
    }
}
