namespace E2ETester.Infrastructure;

/// <summary>
/// One package snapshot in the workspace library; Id names the snapshot, not the package.
/// </summary>
public sealed record LibraryEntry(string Id, string Title, DateTimeOffset SavedAt);
