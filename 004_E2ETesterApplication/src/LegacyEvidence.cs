namespace E2ETester.Application;

/// <summary>
/// Evidence-safety constants for the Legacy execution path.
/// </summary>
public static class LegacyEvidence
{
    /// <summary>
    /// Fixed redaction placeholder substituted for redacted values.
    /// </summary>
    public const string Placeholder = "[REDACTED]";
}
