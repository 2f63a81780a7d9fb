/*
 * Reads and conditionally rewrites a single JSON value held by an HTTP API. Send resolves an
 * identity session and URL, sends the request, audits the outcome and throws unless the response
 * is a complete 2xx. Extract walks a JSON pointer through the response body. ReplaceAsync captures
 * the current value, stops if it differs from the expected one, sends the update guarded by the
 * captured ETag, then reads the value again to confirm it.
 */
using System.Globalization;
using System.Text.Json;
using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Infrastructure;

public sealed class ApiPreparationTarget(string baseUrl, IHttpTransport transport,
    Func<string, CancellationToken, Task<IdentitySession>> identity,
    Action<PreparationHttpAudit>? audit = null) : IPreparationTarget
{
    private async Task<ResponseSnapshot> Send(RequestDefinition request, CancellationToken token)
    {
        var session = await identity(request.IdentityRef, token);
        var uri = RequestUrls.Resolve(baseUrl, request);
        ResponseSnapshot response;
        // If the send throws, the server may or may not have received the request, so it is
        // audited with no status as delivery_unknown and the exception is rethrown unchanged.
        try { response = await transport.SendAsync(request, uri, session, token); }
        catch
        {
            audit?.Invoke(new PreparationHttpAudit(DateTimeOffset.UtcNow, request.Method, uri.AbsoluteUri,
                null, "delivery_unknown"));
            throw;
        }
        audit?.Invoke(new PreparationHttpAudit(DateTimeOffset.UtcNow, request.Method, uri.AbsoluteUri, response.StatusCode,
            response.Error is null && !response.Truncated && response.StatusCode is >= 200 and < 300 ? "succeeded" : "failed"));
        // An error, a truncated body or a non-2xx status each fails the call, and the audit above
        // is written first so these failures are still recorded.
        if (response.Error is not null || response.Truncated || response.StatusCode is not (>= 200 and < 300))
            throw new InvalidOperationException(
                "Preparation API request did not succeed. Check the administrator identity and endpoint; the request was not retried.");
        return response;
    }

    private static string Extract(ResponseSnapshot response, string pointer)
    {
        using var document = JsonDocument.Parse(response.Body);
        var element = document.RootElement;
        // Skip(1) drops the empty text before the leading slash, so /items/0/a~1b yields the
        // segments items, 0 and a/b.
        foreach (var segment in pointer.Split('/').Skip(1))
        {
            // ~1 is decoded before ~0 so that ~01 becomes ~1 rather than a slash.
            var key = segment.Replace("~1", "/").Replace("~0", "~");
            element = element.ValueKind == JsonValueKind.Array
                ? element[int.Parse(key, CultureInfo.InvariantCulture)] : element.GetProperty(key);
        }
        var raw = element.GetRawText();
        Preparations.Scalar(raw);
        return raw;
    }

    public async Task<string> ReadAsync(PreparationPlan plan, CancellationToken token)
    {
        Preparations.Validate(plan);
        return Extract(await Send(plan.CaptureRequest, token), plan.ValuePointer);
    }

    public async Task ReplaceAsync(PreparationPlan plan, string expectedJson, string replacementJson,
        CancellationToken token)
    {
        Preparations.Validate(plan);
        var captured = await Send(plan.CaptureRequest, token);
        if (!Preparations.Equal(Extract(captured, plan.ValuePointer), expectedJson))
            throw new InvalidOperationException("Preparation target changed. No update was sent.");
        var update = PackageJson.Clone(plan.UpdateRequest);
        update.Body = update.Body.Replace("{{valueJson}}", replacementJson);
        // Any If-Match already in the template is removed so that only the ETag from this capture
        // can apply.
        update.Headers.RemoveAll(h => h.Name.Equals("If-Match", StringComparison.OrdinalIgnoreCase));
        var etag = captured.Headers.FirstOrDefault(h => h.Key.Equals("ETag", StringComparison.OrdinalIgnoreCase)).Value?
            .FirstOrDefault();
        if (!string.IsNullOrEmpty(etag))
            update.Headers.Add(new Field { Name = "If-Match", Value = etag });
        else if (!plan.AllowUnconditionalApiUpdate)
            throw new InvalidOperationException(
                "The capture API did not return an ETag. The package must explicitly allow updates without a concurrency condition if this API does not support one.");
        await Send(update, token);
        // ReadAsync sends the capture request again, so this check reflects the server state after
        // the update.
        if (!Preparations.Equal(await ReadAsync(plan, token), replacementJson))
            throw new InvalidOperationException(
                "Preparation API update could not be verified. The recovery record is retained.");
    }
}
