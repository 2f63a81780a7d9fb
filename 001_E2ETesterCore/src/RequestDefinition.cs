using System.Text.Json.Serialization;

namespace E2ETester.Core;

/// <summary>
/// The editable definition of one HTTP request. Url, field values and text bodies may hold
/// {{...}} bindings that are resolved on a clone at send time.
/// </summary>
public sealed record RequestDefinition
{
    public string Method { get; set; } = "GET";
    /// <summary>
    /// Relative to the run's base URL unless absolute; enabled Query fields are sent beside it.
    /// </summary>
    public string Url { get; set; } = "";
    /// <summary>
    /// The alias "none" sends no credential.
    /// </summary>
    public string IdentityRef { get; set; } = "none";
    public List<Field> Headers { get; set; } = [];
    public List<Field> Query { get; set; } = [];
    public bool SendBody { get; set; }
    public RequestBodyKind BodyKind { get; set; }
    /// <summary>
    /// Text for Text bodies, base64 for Binary bodies; form kinds send Parts instead.
    /// </summary>
    public string Body { get; set; } = "";
    public bool BodySensitive { get; set; }
    public List<BodyPart> Parts { get; set; } = [];
    public string ContentType { get; set; } = "application/json";
    public int TimeoutSeconds { get; set; } = 30;
    public bool FollowRedirects { get; set; }
    public int MaxRedirects { get; set; } = 5;
    public bool UseCookies { get; set; }
    /// <summary>
    /// The preferred HTTP version: "1.0", "1.1", "2.0" or "3.0".
    /// </summary>
    public string HttpVersion { get; set; } = "1.1";
    /// <summary>
    /// Empty means the system proxy settings.
    /// </summary>
    public string ProxyUrl { get; set; } = "";
    /// <summary>
    /// Empty means no client certificate; otherwise a certificate in the current user's store.
    /// </summary>
    public string ClientCertificateThumbprint { get; set; } = "";
    /// <summary>
    /// Source case id to the attempt id whose saved response supplied a {{case...}} value.
    /// </summary>
    public Dictionary<string, string> CaptureSources { get; set; } = [];
    /// <summary>
    /// Set to the run id only on the copy that is sent, so cookies are kept per run.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SessionScope { get; set; }
}

/// <summary>
/// One query or header value. Disabled fields are not sent and keep their {{...}} markers.
/// </summary>
public sealed record Field
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool Required { get; set; }
    public bool Sensitive { get; set; }
}

/// <summary>
/// One url-encoded or multipart part. Binary parts hold base64 content and are never resolved.
/// </summary>
public sealed record BodyPart
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool Sensitive { get; set; }
    public bool Binary { get; set; }
    public string FileName { get; set; } = "";
    public bool Required { get; set; }
}
