/*
 * Ensures every suite begins with a Swagger sign-in step followed by a remote IP check. Ensure
 * sets the schema version and then reorders an existing sign-in case or inserts both setup cases.
 */
using E2ETester.Core;

namespace E2ETester.Application;

public static class SuiteDefaults
{
    /// <summary>
    /// Ensure runs on an empty suite here, so the result holds the two generated setup cases.
    /// </summary>
    public static TestPackage Create(string title = "New API test suite", string baseUrl = "https://api.example.test")
        => Ensure(new TestPackage { Title = title, BaseUrl = baseUrl });

    public static TestPackage Ensure(TestPackage source)
    {
        // Versions 1.6 to 1.8 are kept, and any other version becomes 1.5 when a case has
        // Preparation, otherwise 1.4.
        var suite = PackageJson.Clone(source) with
        {
            SchemaVersion = source.SchemaVersion is "1.6" or "1.7" or "1.8" ? source.SchemaVersion :
                source.Cases.Any(c => c.Preparation is not null) ? "1.5" : "1.4"
        };
        // Only the first sign-in case is moved to the front.
        var primarySetup = suite.Cases.FirstOrDefault(c => c.Kind == TestStepKind.SwaggerAuthentication);
        if (primarySetup is not null)
        {
            suite.Cases.Remove(primarySetup);
            suite.Cases.Insert(0, primarySetup);
            // A following HTTP case calling /whoami, with id remote-ip or an id ending in -ip,
            // counts as an existing IP check.
            if (suite.Cases.Count > 1 && suite.Cases[1].Kind == TestStepKind.Http &&
                (suite.Cases[1].Request.Url == "/whoami" || suite.Cases[1].Id == "remote-ip" ||
                 suite.Cases[1].Id.EndsWith("-ip", StringComparison.Ordinal)))
                return suite;
            // The IP check from a freshly created suite is reused, with the sign-in case's
            // identity copied onto it.
            var ipCheck = Create().Cases[1];
            ipCheck.Request.IdentityRef = primarySetup.Request.IdentityRef;
            suite.Cases.Insert(1, ipCheck);
            return suite;
        }
        // Always create a collision-resistant identifier.
        var prefix = "setup-" + Guid.NewGuid().ToString("N")[..8];
        // Inserted at the front so both setup cases run before the existing cases.
        suite.Cases.InsertRange(0, new[]
        {
            new TestCase
            {
                Id = prefix + "-auth", Kind = TestStepKind.SwaggerAuthentication, Title = "01 · Sign in with Swagger",
                Instructions = "Sign in through Swagger and import the bearer token. Complete this step without sending an API request. Server access is validated next.",
                Request = new RequestDefinition { Url = "/swagger/", IdentityRef = "cloud-user" }
            },
            new TestCase
            {
                Id = prefix + "-ip", Title = "02 · Validate remote IP", Instructions = "Send GET /whoami using the signed-in identity. Expect HTTP 200 and a non-empty string. Review the returned value.",
                Request = new RequestDefinition { Url = "/whoami", IdentityRef = "cloud-user" },
                Assertions = [new(), new() { Kind = CheckKind.BodyNotEmpty, Expected = "" }]
            }
        });
        return suite;
    }
}
