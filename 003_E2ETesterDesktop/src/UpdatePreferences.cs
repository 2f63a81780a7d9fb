using System.IO;
using System.Text.Json;

namespace E2ETester.Desktop;

internal sealed record UpdatePreferences(
    string Source = UpdatePreferences.PrimarySource,
    bool CheckOnStartup = true)
{
    internal const string PrimarySource = "https://primary.example/releases/";
    internal const string MirrorSource = "https://mirror.example/releases/";

    internal static string DirectoryPath =>
        Path.Combine(RememberedSessions.Root, "Updates");

    /// <summary>
    /// Only the primary feed, compared without regard to case after trimming, gains the mirror as a
    /// second candidate; any other source is tried alone.
    /// </summary>
    internal static string[] SourceCandidates(string source)
    {
        var normalized = source.Trim();
        return string.Equals(normalized, PrimarySource, StringComparison.OrdinalIgnoreCase)
            ? [normalized, MirrorSource]
            : [normalized];
    }

    /// <summary>
    /// Unlike UiPreferences.Load, read and JSON errors propagate to the caller here.
    /// </summary>
    internal static UpdatePreferences Load(string directory)
    {
        var path = Path.Combine(directory, "settings.json");
        if (File.Exists(path))
        {
            return JsonSerializer.Deserialize<UpdatePreferences>(File.ReadAllText(path))
                ?? new UpdatePreferences();
        }

        // With no settings.json, reads update-source.txt from the parent directory, with its
        // trimmed contents becoming the source and startup checks kept on.
        var legacy = Path.Combine(Path.GetDirectoryName(directory)!, "update-source.txt");
        return File.Exists(legacy)
            ? new UpdatePreferences(File.ReadAllText(legacy).Trim())
            : new UpdatePreferences();
    }

    internal void Save(string directory)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "settings.json");
        // Same temporary-file-then-move save as UiPreferences, so readers never see a half-written
        // settings.json.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(this));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
