namespace E2ETester.Core;

/// <summary>
/// One expected result of an HTTP response. The defaults expect HTTP 200. Selector is a JSON
/// pointer such as "/items/0/id" for JSON kinds and a header name for header kinds.
/// </summary>
public sealed record Assertion
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public CheckKind Kind { get; set; }
    public string Selector { get; set; } = "";
    public string Expected { get; set; } = "200";
    public bool Required { get; set; } = true;
}
