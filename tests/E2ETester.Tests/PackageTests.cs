using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Tests;

public class PackageTests
{
    static TestPackage Sample()
    {
        var package = SuiteDefaults.Create("Orders", "https://api.example.test");
        package.Queries.Add(new QueryDefinition { Id = "orders", ConnectionRef = "local-db", Sql = "SELECT id FROM orders WHERE id = @id", Parameters = [new() { Name = "id", Value = "{{response./id}}" }] });
        package.Cases.Add(new TestCase
        {
            Id = "create", Title = "Create order", FixtureQueryId = "orders",
            Request = new RequestDefinition { Method = "POST", Url = "/orders", TimeoutSeconds = 45, SendBody = true, Body = "{\"id\":\"{{fixture.id}}\"}", Headers = [new() { Name = "X-Trace", Value = "1" }] },
            Assertions = [new() { Kind = CheckKind.StatusIn, Expected = "[200,201]" }, new() { Kind = CheckKind.JsonEquals, Selector = "/id", Expected = "7" }],
            DatabaseChecks = [new() { QueryId = "orders", Kind = DatabaseCheckKind.RowExists }]
        });
        return package;
    }

    [Fact]
    public void A_package_file_round_trips_with_its_setup_steps_queries_and_checks()
    {
        var package = Sample();
        var imported = PackageJson.Import(PackageJson.Write(package));
        Assert.Equal(PackageJson.Write(package), PackageJson.Write(imported));
        Assert.Equal(TestStepKind.SwaggerAuthentication, imported.Cases[0].Kind);
        Assert.Equal("/whoami", imported.Cases[1].Request.Url);
        Assert.Equal(CheckKind.BodyNotEmpty, imported.Cases[1].Assertions[1].Kind);
        Assert.Equal("orders", imported.Cases[2].DatabaseChecks[0].QueryId);
        // Ensure leaves a package that already has its setup steps as it is.
        Assert.Equal(PackageJson.Write(imported), PackageJson.Write(SuiteDefaults.Ensure(imported)));
    }

    [Theory]
    [InlineData("\"timeoutSeconds\": 45", "\"timeoutSeconds\": \"soon\"", "cases[2].request.timeoutSeconds")]
    [InlineData("\"fixtureQueryId\": \"orders\"", "\"fixtureQueryId\": \"missing\"", "cases[2].fixtureQueryId")]
    [InlineData("\"expected\": \"[200,201]\"", "\"expected\": \"200\"", "cases[2].assertions[0].expected")]
    [InlineData("\"method\": \"POST\"", "\"method\": \"PO ST\"", "cases[2].request.method")]
    [InlineData("\"sql\": \"SELECT id FROM orders WHERE id = @id\"", "\"sql\": \"SELECT {{fixture.id}}\"", "queries[0]")]
    public void A_broken_field_is_refused_with_its_path(string good, string broken, string path)
    {
        var json = PackageJson.Write(Sample());
        Assert.Contains(good, json);
        var error = Assert.Throws<PackageFieldValidationException>(() => PackageJson.Import(json.Replace(good, broken)));
        Assert.Equal(path, error.FieldPath);
    }

    [Fact]
    public void Case_ids_must_be_unique_and_database_checks_must_name_a_saved_query()
    {
        var package = Sample();
        package.Cases[2].Id = package.Cases[1].Id;
        Assert.Equal("cases[2].id", Assert.Throws<PackageFieldValidationException>(() => PackageJson.Validate(package)).FieldPath);
        package = Sample();
        package.Cases[2].DatabaseChecks[0].QueryId = "other";
        Assert.Equal("cases[2].databaseChecks[0].queryId", Assert.Throws<PackageFieldValidationException>(() => PackageJson.Validate(package)).FieldPath);
        package = Sample();
        package.Cases[2].Preparation = new PreparationPlan { Table = "users;drop" };
        Assert.Equal("cases[2].preparation", Assert.Throws<PackageFieldValidationException>(() => PackageJson.Validate(package)).FieldPath);
    }

    [Fact]
    public void Request_urls_keep_the_base_path_and_refuse_other_schemes()
    {
        Assert.Equal("https://h.test/api/items/1", RequestUrls.Resolve("https://h.test/api", new RequestDefinition { Url = "/items/1" }).AbsoluteUri);
        Assert.Equal("https://other.test/x", RequestUrls.Resolve("https://h.test/api/", new RequestDefinition { Url = "https://other.test/x" }).AbsoluteUri);
        Assert.Throws<InvalidDataException>(() => RequestUrls.Resolve("ftp://h.test", new RequestDefinition { Url = "/x" }));
        Assert.Throws<InvalidDataException>(() => RequestUrls.Resolve("h.test", new RequestDefinition { Url = "/x" }));
    }
}
