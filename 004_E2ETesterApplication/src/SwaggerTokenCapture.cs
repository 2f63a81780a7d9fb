/*
 * Checks Swagger sign-in addresses and pulls bearer tokens from captured Authorization headers
 * sent to the same origin.
 */
namespace E2ETester.Application;

public static class SwaggerTokenCapture
{
    /// <summary>
    /// Only absolute https addresses, or http addresses on loopback, without credentials, query or
    /// fragment are accepted.
    /// </summary>
    public static Uri ValidateAddress(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0 ||
            uri.Fragment.Length > 0 || uri.Query.Length > 0 ||
            (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)))
            throw new InvalidDataException("Use an HTTPS Swagger URL without credentials, query or fragment. HTTP is allowed only for loopback development.");
        return uri;
    }

    public static string? FromAuthorization(Uri swagger, string requestUrl, string authorization)
    {
        // The request's scheme, host and port must match the Swagger address exactly; otherwise
        // null is returned.
        if (!Uri.TryCreate(requestUrl, UriKind.Absolute, out var request) ||
            request.UserInfo.Length > 0 ||
            request.GetLeftPart(UriPartial.Authority) != swagger.GetLeftPart(UriPartial.Authority)) return null;
        if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var capture = authorization[7..].Trim();
        // The token after "Bearer " must be 1 to 65,536 characters with no inner whitespace, or
        // null is returned.
        return capture.Length > 0 && capture.Length <= 65_536 && !capture.Any(char.IsWhiteSpace) ? capture : null;
    }

    /// <summary>
    /// Validation and state errors carry messages written for the tester. Any other failure may
    /// quote addresses, headers or tokens, so only its kind is named.
    /// </summary>
    public static string SafeError(Exception error) => error is InvalidDataException or InvalidOperationException
        ? error.Message
        : $"Swagger sign-in did not complete ({error.GetType().Name}). Check the Swagger URL and try again.";
}
