using System.IO;
using System.Text.Json;

namespace E2ETester.Desktop;

internal sealed record UiPreferences(
    bool EditPackageExpanded = false,
    bool InstructionsCollapsed = false,
    bool AttemptHistoryExpanded = false,
    string LastReviewer = "")
{
    internal static string DefaultPath =>
        Path.Combine(RememberedSessions.Root, "Settings", "ui.json");

    /// <summary>
    /// Any missing, unreadable or malformed file yields default preferences instead of an
    /// exception.
    /// </summary>
    internal static UiPreferences Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<UiPreferences>(File.ReadAllText(path)) ?? new UiPreferences()
                : new UiPreferences();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new UiPreferences();
        }
    }

    internal void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name keeps concurrent saves from writing into the same file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(this));
            // The write goes to a temporary file that then replaces the target, so a failed write
            // leaves the previous file intact.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Removes the temporary file only if the move did not happen, for example after a
            // failed write.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
