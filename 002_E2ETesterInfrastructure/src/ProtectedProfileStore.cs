using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using E2ETester.Application;

namespace E2ETester.Infrastructure;

/// <summary>
/// One JSON document per folder, encrypted with DPAPI for the current Windows user. Callers check
/// OperatingSystem.IsWindows() before they load or save.
/// </summary>
public sealed class ProtectedProfileStore(string directory)
{
    // Ties the protected bytes to this use, so another program of the same user cannot mistake them.
    static readonly byte[] Entropy = "E2ETester.ProtectedProfileStore"u8.ToArray();
    readonly string path = Path.Combine(directory, "profile.protected");

    /// <summary>
    /// Null while nothing has been saved.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task<T?> LoadAsync<T>()
    {
        if (!File.Exists(path)) return default;
        var json = ProtectedData.Unprotect(await File.ReadAllBytesAsync(path), Entropy, DataProtectionScope.CurrentUser);
        return PackageJson.Read<T>(Encoding.UTF8.GetString(json));
    }

    /// <summary>
    /// Written beside the document and moved over it, so a crash never leaves half a document.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task SaveAsync<T>(T value)
    {
        Directory.CreateDirectory(directory);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temp, ProtectedData.Protect(Encoding.UTF8.GetBytes(PackageJson.Write(value)), Entropy, DataProtectionScope.CurrentUser));
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
