using E2ETester.Core;

namespace E2ETester.Application;

public static class RequestUrls
{
    /// <summary>
    /// An absolute request URL is used as written; a relative one is appended to the base URL,
    /// keeping the base path, so "/x" under "https://h/api" is "https://h/api/x". Query fields are
    /// not added here: the transport sends the enabled ones.
    /// </summary>
    public static Uri Resolve(string baseUrl, RequestDefinition request)
    {
        // "://" marks an absolute URL; on Linux a rooted path such as "/x" would otherwise parse
        // as an absolute file URI.
        var text = request.Url.Contains("://", StringComparison.Ordinal) ? request.Url
            : request.Url.Length == 0 ? baseUrl
            : baseUrl.TrimEnd('/') + "/" + request.Url.TrimStart('/');
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.Host.Length == 0)
            throw new InvalidDataException("Use an absolute HTTP(S) base URL, and a request URL that is relative to it or absolute.");
        return uri;
    }
}
