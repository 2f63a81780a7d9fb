using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Infrastructure;

/// <summary>
/// Sends one request definition and captures what came back. Failures become error codes on the
/// snapshot instead of exceptions: "cancelled", "timeout", "transport_error" and
/// "configuration_error"; every request that went out is recorded, redirects included.
/// </summary>
public sealed class HttpTransport(long maxResponseBytes) : IHttpTransport
{
    // One cookie jar per session scope (the run id), so runs never share cookies.
    readonly ConcurrentDictionary<string, CookieContainer> jars = new(StringComparer.Ordinal);

    public async Task<ResponseSnapshot> SendAsync(RequestDefinition request, Uri uri, IdentitySession identity, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        var sent = new List<SentRequest>();
        var hops = new List<RedirectHop>();
        var secrets = new List<string> { identity.Secret };
        ResponseSnapshot Failure(string code, string error) => new() { Requests = sent, Redirects = hops, SessionSecrets = secrets, DurationMs = clock.ElapsedMilliseconds, ErrorCode = code, Error = error };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(request.TimeoutSeconds));
        try
        {
            using var client = new HttpClient(Handler(request)) { Timeout = Timeout.InfiniteTimeSpan };
            var jar = request.UseCookies ? jars.GetOrAdd(request.SessionScope ?? "", _ => new CookieContainer()) : null;
            var method = new HttpMethod(request.Method);
            var body = await Body(request);
            var target = WithQuery(uri, request);
            for (var hop = 0; ; hop++)
            {
                using var message = new HttpRequestMessage(method, target) { Version = Version.Parse(request.HttpVersion), VersionPolicy = HttpVersionPolicy.RequestVersionOrLower };
                if (body is { } content)
                {
                    message.Content = new ByteArrayContent(content.Bytes);
                    if (content.ContentType.Length > 0) message.Content.Headers.TryAddWithoutValidation("Content-Type", content.ContentType);
                }
                foreach (var field in request.Headers.Where(f => f.Enabled))
                    if (!message.Headers.TryAddWithoutValidation(field.Name, field.Value) && message.Content is not null)
                    {
                        // A content header set by hand replaces the derived one.
                        message.Content.Headers.Remove(field.Name);
                        message.Content.Headers.TryAddWithoutValidation(field.Name, field.Value);
                    }
                // The credential goes only to the origin it was meant for, not to a redirect target.
                if (target.GetLeftPart(UriPartial.Authority) == uri.GetLeftPart(UriPartial.Authority))
                {
                    if (identity.Kind == AuthKind.Bearer) message.Headers.TryAddWithoutValidation("Authorization", "Bearer " + identity.Secret);
                    else if (identity.Kind != AuthKind.None) message.Headers.TryAddWithoutValidation(identity.HeaderName, identity.Prefix + identity.Secret);
                }
                if (jar?.GetCookies(target) is { Count: > 0 } cookies)
                {
                    message.Headers.TryAddWithoutValidation("Cookie", jar.GetCookieHeader(target));
                    secrets.AddRange(cookies.Select(c => c.Value));
                }
                sent.Add(Evidence(message, request.HttpVersion, body));
                using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                if (jar is not null && response.Headers.TryGetValues("Set-Cookie", out var setCookies))
                    foreach (var cookie in setCookies)
                        try { jar.SetCookies(target, cookie); } catch (CookieException) { }
                var status = (int)response.StatusCode;
                if (request.FollowRedirects && status is 301 or 302 or 303 or 307 or 308 && response.Headers.Location is { } location && hop < request.MaxRedirects)
                {
                    var next = new Uri(target, location);
                    hops.Add(new RedirectHop(status, target.AbsoluteUri, next.AbsoluteUri));
                    // 303, and 301/302 after a POST, continue as a GET without a body, as browsers do.
                    if (status == 303 || status is 301 or 302 && method == HttpMethod.Post) { method = HttpMethod.Get; body = null; }
                    target = next;
                    continue;
                }
                return await Capture(response, sent, hops, secrets, clock, timeout.Token);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return Failure("cancelled", "The request was cancelled. Delivery is unknown."); }
        catch (OperationCanceledException) { return Failure("timeout", $"No complete response within {request.TimeoutSeconds} seconds. Delivery is unknown."); }
        catch (HttpRequestException ex) { return Failure("transport_error", "The request could not be completed: " + ex.Message); }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException or CryptographicException or IOException)
        { return Failure("configuration_error", "The request could not be prepared: " + ex.Message); }
    }

    static SocketsHttpHandler Handler(RequestDefinition request)
    {
        // Redirects and cookies are handled above, so each hop is recorded.
        var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = DecompressionMethods.All };
        if (request.ProxyUrl.Length > 0) handler.Proxy = new WebProxy(new Uri(request.ProxyUrl));
        if (request.ClientCertificateThumbprint.Length > 0)
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var certificate = store.Certificates.Find(X509FindType.FindByThumbprint, request.ClientCertificateThumbprint, false).FirstOrDefault()
                ?? throw new InvalidOperationException("The client certificate is not in the current user's certificate store.");
            handler.SslOptions.ClientCertificates = [certificate];
        }
        return handler;
    }

    static Uri WithQuery(Uri uri, RequestDefinition request)
    {
        var query = string.Join("&", request.Query.Where(f => f.Enabled).Select(f => Uri.EscapeDataString(f.Name) + "=" + Uri.EscapeDataString(f.Value)));
        return query.Length == 0 ? uri : new Uri(uri.AbsoluteUri + (uri.Query.Length > 0 ? "&" : "?") + query);
    }

    /// <summary>
    /// The exact bytes to send. Form kinds send their enabled parts; binary values are base64.
    /// </summary>
    static async Task<(byte[] Bytes, string ContentType, bool Binary)?> Body(RequestDefinition request)
    {
        if (!request.SendBody) return null;
        var parts = request.Parts.Where(p => p.Enabled).ToList();
        switch (request.BodyKind)
        {
            case RequestBodyKind.Binary: return (Convert.FromBase64String(request.Body), request.ContentType, true);
            case RequestBodyKind.FormUrlEncoded:
                using (var form = new FormUrlEncodedContent(parts.Select(p => KeyValuePair.Create(p.Name, p.Value))))
                    return (await form.ReadAsByteArrayAsync(), "application/x-www-form-urlencoded", false);
            case RequestBodyKind.Multipart:
                using (var multipart = new MultipartFormDataContent())
                {
                    foreach (var part in parts)
                        if (part.Binary)
                        {
                            var file = new ByteArrayContent(Convert.FromBase64String(part.Value));
                            file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                            multipart.Add(file, part.Name, part.FileName.Length > 0 ? part.FileName : part.Name);
                        }
                        else multipart.Add(new StringContent(part.Value, Encoding.UTF8), part.Name);
                    return (await multipart.ReadAsByteArrayAsync(), multipart.Headers.ContentType!.ToString(), parts.Any(p => p.Binary));
                }
            default: return (Encoding.UTF8.GetBytes(request.Body), request.ContentType, false);
        }
    }

    static SentRequest Evidence(HttpRequestMessage message, string version, (byte[] Bytes, string ContentType, bool Binary)? body) => new()
    {
        Method = message.Method.Method, Url = message.RequestUri!.AbsoluteUri, HttpVersion = version,
        Headers = message.Headers.Concat(message.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>()).ToDictionary(h => h.Key, h => h.Value.ToArray()),
        Body = body is null ? "" : body.Value.Binary ? Convert.ToBase64String(body.Value.Bytes) : Encoding.UTF8.GetString(body.Value.Bytes),
        BodyEncoding = body?.Binary == true ? "base64" : "text", HasBody = body is not null, BodyBytes = body?.Bytes.Length ?? 0
    };

    /// <summary>
    /// Reads at most maxResponseBytes. Textual media types, or bytes that are valid UTF-8 when no
    /// type is given, are kept as text; anything else as base64.
    /// </summary>
    async Task<ResponseSnapshot> Capture(HttpResponseMessage response, List<SentRequest> sent, List<RedirectHop> hops, List<string> secrets, Stopwatch clock, CancellationToken token)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        using var captured = new MemoryStream();
        var chunk = new byte[81_920];
        var truncated = false;
        for (int read; (read = await stream.ReadAsync(chunk, token)) > 0;)
        {
            var keep = (int)Math.Min(read, maxResponseBytes - captured.Length);
            captured.Write(chunk, 0, keep);
            if (keep < read) { truncated = true; break; }
        }
        var bytes = captured.ToArray();
        var media = response.Content.Headers.ContentType?.MediaType ?? "";
        string? text = null;
        if (media.StartsWith("text/", StringComparison.OrdinalIgnoreCase) || new[] { "json", "xml", "javascript", "x-www-form-urlencoded" }.Any(t => media.Contains(t, StringComparison.OrdinalIgnoreCase)))
            text = Encoding.UTF8.GetString(bytes);
        else if (media.Length == 0)
            try { text = new UTF8Encoding(false, true).GetString(bytes); } catch (DecoderFallbackException) { }
        return new ResponseSnapshot
        {
            Requests = sent, Redirects = hops, SessionSecrets = secrets, StatusCode = (int)response.StatusCode,
            Headers = response.Headers.Concat(response.Content.Headers).GroupBy(h => h.Key).ToDictionary(g => g.Key, g => g.SelectMany(h => h.Value).ToArray()),
            Body = text ?? Convert.ToBase64String(bytes), BodyEncoding = text is null ? "base64" : "text", HttpVersion = response.Version.ToString(),
            Truncated = truncated, CapturedBytes = bytes.Length, DurationMs = clock.ElapsedMilliseconds
        };
    }
}
