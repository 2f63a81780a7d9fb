using System.Security.Cryptography;
using System.Text.Json;
using E2ETester.Core;
using E2ETester.Infrastructure;

namespace E2ETester.Desktop;

/// <summary>
/// Connections the tester chose to remember, credentials included, per API base URL. The file is
/// encrypted with DPAPI for the current Windows user.
/// </summary>
public sealed class SavedConnections(string directory)
{
    static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("E2ETester.Connections.v1");
    sealed record Entry(string BaseUrl, DatabaseConnectionProfile Profile);
    string FilePath => Path.Combine(directory, "connections.protected");

    public IEnumerable<DatabaseConnectionProfile> Read(string baseUrl) => Load().Where(e => e.BaseUrl == Key(baseUrl)).Select(e => e.Profile).ToList();

    /// <summary>
    /// Replaces the connection of the same alias for this base URL, or only removes it.
    /// </summary>
    public void Save(string baseUrl, DatabaseConnectionProfile profile, bool remove)
    {
        var entries = Load();
        entries.RemoveAll(e => e.BaseUrl == Key(baseUrl) && e.Profile.Alias == profile.Alias);
        if (!remove) entries.Add(new(Key(baseUrl), profile));
        Directory.CreateDirectory(directory);
        var json = JsonSerializer.SerializeToUtf8Bytes(entries);
        var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temp, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser)); File.Move(temp, FilePath, true); }
        finally { CryptographicOperations.ZeroMemory(json); if (File.Exists(temp)) File.Delete(temp); }
    }

    List<Entry> Load()
    {
        if (!File.Exists(FilePath)) return [];
        var json = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
        try { return JsonSerializer.Deserialize<List<Entry>>(json) ?? []; }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    internal static string Key(string baseUrl) => baseUrl.Trim().TrimEnd('/');
}

/// <summary>
/// Non-secret connection fields (provider, host, port, database) per API base URL, offered again
/// when a package needing that alias is opened. No password is ever written here.
/// </summary>
public sealed class ConnectionDefaultsStore(string directory)
{
    sealed record Entry(string BaseUrl, DatabaseConnectionDetails Details);
    string FilePath => Path.Combine(directory, "connection-defaults.json");

    public IEnumerable<DatabaseConnectionDetails> Read(string baseUrl) => Load().Where(e => e.BaseUrl == SavedConnections.Key(baseUrl)).Select(e => e.Details).ToList();

    public void Save(string baseUrl, DatabaseConnectionDetails details, bool remove)
    {
        var entries = Load();
        entries.RemoveAll(e => e.BaseUrl == SavedConnections.Key(baseUrl) && e.Details.Alias == details.Alias);
        if (!remove) entries.Add(new(SavedConnections.Key(baseUrl), details));
        Directory.CreateDirectory(directory);
        var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(entries)); File.Move(temp, FilePath, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    List<Entry> Load() => File.Exists(FilePath) ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath)) ?? [] : [];
}
