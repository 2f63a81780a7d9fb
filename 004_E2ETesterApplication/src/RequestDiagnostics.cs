/*
 * Turns recorded transport requests into readable diagnostics for an attempt. Each request is
 * shown with its method and URL, a replayable Bash cURL command and its recorded JSON. Describe is
 * the entry point and calls Curl once per recorded request, in recorded order.
 */
using E2ETester.Core;
using System.Text;

namespace E2ETester.Application;

public static class RequestDiagnostics
{
    /// <summary>
    /// Wraps a value in single quotes for sh, replacing each embedded quote with close-quote,
    /// double-quoted quote, reopen; for example it's becomes 'it'"'"'s'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "'\"'\"'") + "'";

    public static string Curl(SentRequest request, int timeoutSeconds)
    {
        var command = new StringBuilder("# Bash / sh syntax. Captured request values are preserved.\n");
        command.Append("# ").AppendLine(request.Note);
        // A base64 body is decoded by the shell and piped into curl, which reads it from standard
        // input through the @- data argument below.
        if (request.HasBody && request.BodyEncoding == "base64")
            command.Append("printf '%s' ").Append(Quote(request.Body)).Append(" | base64 --decode | ");
        // --globoff keeps brackets and braces in the URL from being read as curl ranges, and
        // --path-as-is keeps dot segments as they were recorded.
        command.Append("curl --globoff --path-as-is --max-time ").Append(timeoutSeconds)
               .Append(" --request ").Append(Quote(request.Method))
               .Append(" \\\n  --url ").Append(Quote(request.Url));
        // A header with several values becomes one --header argument per value.
        foreach (var header in request.Headers)
            foreach (var value in header.Value)
                command.Append(" \\\n  --header ").Append(Quote(header.Key + ": " + value));
        if (request.HasBody)
            // Binary-safe even when the bytes are not UTF-8 text.
            command.Append(" \\\n  --data-binary ").Append(request.BodyEncoding == "base64"
                ? "@-" : Quote(request.Body));
        return command.ToString();
    }

    public static string Describe(Attempt attempt)
    {
        var requests = attempt.Response?.Requests;
        // Without a snapshot, the effective URL and the request definition are shown instead.
        if (requests is null || requests.Count == 0)
            return "No transport request snapshot was recorded for this attempt (older record or failure before send).\n\n" +
                PackageJson.Write(new
                {
                    url = attempt.EffectiveUrl,
                    request = attempt.Request
                });
        // Requests are numbered from 1 and share one set of transport settings and one timeout
        // taken from the attempt's request definition.
        return "TRANSPORT SETTINGS (cURL uses your local TLS/proxy configuration; certificate store settings are not portable)\n" + PackageJson.Write(new
        {
            proxyUrl = attempt.Request.ProxyUrl,
            clientCertificateThumbprint = attempt.Request.ClientCertificateThumbprint,
            followRedirects = attempt.Request.FollowRedirects,
            useCookies = attempt.Request.UseCookies
        }) + "\n\n" + string.Join("\n\n────────────────────────────────\n\n", requests.Select((r, i) =>
            $"REQUEST {i + 1}\n{r.Method} {r.Url}\nHTTP preference: {r.HttpVersion} · body: {r.BodyBytes} bytes\n\n{Curl(r, attempt.Request.TimeoutSeconds)}\n\nRECORDED REQUEST\n{PackageJson.Write(r)}"));
    }
}
