/*
 * Records for run data: a database check against a column of a query's result, and one redirect
 * hop.
 */
namespace E2ETester.Core;

public sealed record DatabaseCheck
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string QueryId { get; set; } = "";
    public DatabaseCheckKind Kind { get; set; }
    public string Column { get; set; } = "";
    /// <summary>
    /// The expected value is kept as raw JSON text, and defaults to the literal 1.
    /// </summary>
    public string ExpectedJson { get; set; } = "1";
    public bool Required { get; set; } = true;
    public int PollTimeoutSeconds { get; set; }
    public int PollIntervalMilliseconds { get; set; } = 1000;
}

public sealed record RedirectHop(int StatusCode, string Url, string Location);
