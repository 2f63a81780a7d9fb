using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Tests;

public class RedactionTests
{
    [Fact]
    public void Identity_tokens_sensitive_fields_and_headers_are_masked()
    {
        var request = new RequestDefinition
        {
            Url = "https://user:pw@h.test/x?api_key=k-123&page=2", SendBody = true, Body = """{"password":"hunter2","note":"tok-SECRET"}""",
            Headers = [new() { Name = "X-Api-Key", Value = "hk" }, new() { Name = "X-Custom", Value = "c1", Sensitive = true }, new() { Name = "Accept", Value = "tok-SECRET" }],
            Parts = [new() { Name = "file", Binary = true, Value = Convert.ToBase64String("has tok-SECRET inside"u8.ToArray()) }]
        };
        var redaction = new Redaction(Redaction.Secrets(request).Append("tok-SECRET"));
        var safe = redaction.Request(request);
        Assert.Equal("https://[REDACTED]@h.test/x?api_key=[REDACTED]&page=2", safe.Url);
        Assert.Equal("""{"password":"[REDACTED]","note":"[REDACTED]"}""", safe.Body.Replace(" ", "").Replace("\n", "").Replace("\r", ""));
        Assert.Equal(["[REDACTED]", "[REDACTED]", "[REDACTED]"], safe.Headers.Select(h => h.Value));
        Assert.Equal("[REDACTED]", safe.Parts[0].Value);
        Assert.Contains("hunter2", request.Body);

        var response = redaction.Response(new ResponseSnapshot
        {
            Headers = new() { ["Set-Cookie"] = ["s=1"], ["X-Echo"] = ["Bearer tok-SECRET"] }, Body = "echo k-123", SessionSecrets = ["tok-SECRET"],
            Requests = [new SentRequest { Headers = new() { ["Authorization"] = ["Bearer tok-SECRET"] }, Url = "https://h.test/?token=abc" }]
        });
        Assert.Equal(["[REDACTED]"], response.Headers["Set-Cookie"]);
        Assert.Equal(["Bearer [REDACTED]"], response.Headers["X-Echo"]);
        Assert.Equal("echo [REDACTED]", response.Body);
        Assert.Equal("https://h.test/?token=[REDACTED]", response.Requests[0].Url);
        Assert.Empty(response.SessionSecrets);
    }

    [Fact]
    public void A_redacted_package_keeps_json_expectations_parseable_and_masks_sensitive_columns()
    {
        var package = new TestPackage
        {
            Queries = [new QueryDefinition { Id = "q", SensitiveColumns = ["pin"] }],
            Cases = [new TestCase { Id = "c", Instructions = "use s3cr3t",
                Assertions = [new() { Kind = CheckKind.JsonEquals, Selector = "/token", Expected = "\"abc\"" }],
                DatabaseChecks = [new() { QueryId = "q", Column = "PIN", ExpectedJson = "1234" }] }]
        };
        var safe = new Redaction(["s3cr3t"]).Package(package);
        Assert.Equal("\"[REDACTED]\"", safe.Cases[0].Assertions[0].Expected);
        Assert.Equal("\"[REDACTED]\"", safe.Cases[0].DatabaseChecks[0].ExpectedJson);
        Assert.Equal("use [REDACTED]", safe.Cases[0].Instructions);
    }
}
