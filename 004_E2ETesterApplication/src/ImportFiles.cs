/*
 * Reads .json, .yaml and .yml files, with the extension in any letter case, from a directory tree
 * into a map of forward-slash relative path to text. Reparse points are skipped, and the method
 * throws once the size or count limit is exceeded.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using E2ETester.Core;

namespace E2ETester.Application;

/// <summary>Conservative selection of API reference documents.</summary>
public static class ImportFiles
{
    public static Dictionary<string, string> References(string directory)
    {
        var root = Path.GetFullPath(directory);
        var result = new Dictionary<string, string>();
        long bytes = 0;
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var path in Directory.EnumerateFiles(root, "*", options)
                     .Where(f => new[] { ".json", ".yaml", ".yml" }.Contains(Path.GetExtension(f).ToLowerInvariant())))
        {
            bytes += new FileInfo(path).Length;
            // The running size includes the current file before it is read. The count is checked
            // before adding, so 32 files pass and a 33rd throws.
            if (bytes > 5_000_000 || result.Count >= 32)
                throw new InvalidDataException("Reference directory exceeds 32 documents or 5 MB. Select a smaller directory.");
            result.Add(Path.GetRelativePath(root, path).Replace('\\', '/'), File.ReadAllText(path));
        }
        return result;
    }
}
