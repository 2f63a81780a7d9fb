/*
 * Captures an HTTP exchange as an immutable record: sent requests, status, headers, body and
 * redirect hops, with timing, size and error details.
 */
using System.Text.Json.Serialization;

namespace E2ETester.Core;

public sealed record ResponseSnapshot
{
    public List<SentRequest> Requests { get; init; } = new();
    public int? StatusCode { get; init; }
    public Dictionary<string, string[]> Headers { get; init; } = new();
    public string Body { get; init; } = "";
    public string BodyEncoding { get; init; } = "text";
    public string HttpVersion { get; init; } = "";
    public List<RedirectHop> Redirects { get; init; } = new();
    /// <summary>
    /// Session secrets stay in memory but are skipped by System.Text.Json serialization.
    /// </summary>
    [JsonIgnore]
    public List<string> SessionSecrets { get; init; } = new();
    public bool Truncated { get; init; }
    public long CapturedBytes { get; init; }
    public long DurationMs { get; init; }
    public string? ErrorCode { get; init; }
    public string? Error { get; init; }
}
