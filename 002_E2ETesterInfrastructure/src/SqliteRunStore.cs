using System.Text.Json;
using E2ETester.Application;
using E2ETester.Core;
using Microsoft.Data.Sqlite;

namespace E2ETester.Infrastructure;

/// <summary>
/// The workspace database: runs, agent operation records, the package library and the recovery
/// draft, in workspace.db. One store owns a workspace at a time, so two programs never interleave
/// their saves: a second open of the same folder throws IOException.
/// </summary>
public sealed class SqliteRunStore : IRunStore, IRunHistoryStore, IDisposable
{
    readonly FileStream owner;
    readonly SqliteConnection connection;
    // Saves come from background sends and the UI at once; one connection serves them in turn.
    readonly SemaphoreSlim gate = new(1, 1);

    public SqliteRunStore(string workspace)
    {
        Directory.CreateDirectory(workspace);
        owner = new FileStream(Path.Combine(workspace, "workspace.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(workspace, "workspace.db"), Pooling = false }.ToString());
            connection.Open();
            Execute("""
                PRAGMA journal_mode = WAL;
                CREATE TABLE IF NOT EXISTS runs(id TEXT PRIMARY KEY, title TEXT NOT NULL, started_ticks INTEGER NOT NULL, started_at TEXT NOT NULL, finished_at TEXT, saved INTEGER NOT NULL, json TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS operations(id TEXT PRIMARY KEY, saved_at TEXT NOT NULL, json TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS packages(id TEXT PRIMARY KEY, title TEXT NOT NULL, saved_at TEXT NOT NULL, saved_ticks INTEGER NOT NULL, json TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS drafts(id INTEGER PRIMARY KEY CHECK (id = 1), saved_at TEXT NOT NULL, json TEXT NOT NULL);
                """);
        }
        catch { connection?.Dispose(); owner.Dispose(); throw; }
    }

    void Execute(string sql, params (string Name, object? Value)[] values)
    {
        using var command = Command(sql, values);
        command.ExecuteNonQuery();
    }

    SqliteCommand Command(string sql, (string Name, object? Value)[] values)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    async Task<T> Locked<T>(Func<T> work)
    {
        await gate.WaitAsync();
        try { return work(); }
        finally { gate.Release(); }
    }

    Task Write(string sql, params (string Name, object? Value)[] values) => Locked(() => { Execute(sql, values); return true; });

    Task<List<T>> Rows<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object? Value)[] values) => Locked(() =>
    {
        using var command = Command(sql, values);
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read()) rows.Add(read(reader));
        return rows;
    });

    static string Now() => DateTimeOffset.UtcNow.ToString("o");

    public Task SaveAsync(TestRun run) => Write("""
        INSERT INTO runs(id, title, started_ticks, started_at, finished_at, saved, json)
        VALUES(@id, @title, @ticks, @started, @finished, (SELECT COALESCE(MAX(saved), 0) + 1 FROM runs), @json)
        ON CONFLICT(id) DO UPDATE SET title = excluded.title, started_ticks = excluded.started_ticks, started_at = excluded.started_at,
            finished_at = excluded.finished_at, saved = excluded.saved, json = excluded.json
        """, ("@id", run.Id), ("@title", run.Package.Title), ("@ticks", run.StartedAt.UtcTicks), ("@started", run.StartedAt.ToString("o")),
        ("@finished", run.FinishedAt?.ToString("o")), ("@json", PackageJson.Write(run)));

    /// <summary>
    /// The run saved most recently, which is the one the tester worked on last.
    /// </summary>
    public async Task<TestRun?> LoadLatestAsync() =>
        (await Rows("SELECT json FROM runs ORDER BY saved DESC LIMIT 1", r => PackageJson.Read<TestRun>(r.GetString(0)))).SingleOrDefault();

    public async Task<TestRun?> LoadAsync(string id) =>
        (await Rows("SELECT json FROM runs WHERE id = @id", r => PackageJson.Read<TestRun>(r.GetString(0)), ("@id", id))).SingleOrDefault();

    /// <summary>
    /// Newest first by start time.
    /// </summary>
    public async Task<IReadOnlyList<RunSummary>> ListAsync(int offset = 0, int limit = 50) =>
        await Rows("SELECT id, title, started_at, finished_at FROM runs ORDER BY started_ticks DESC, id LIMIT @limit OFFSET @offset",
            r => new RunSummary(r.GetString(0), r.GetString(1), DateTimeOffset.Parse(r.GetString(2)), r.IsDBNull(3) ? null : DateTimeOffset.Parse(r.GetString(3))),
            ("@limit", limit), ("@offset", offset));

    /// <summary>
    /// Only a finished run is deleted; an open one may still be resumed.
    /// </summary>
    public async Task DeleteFinishedAsync(string id)
    {
        if (await Locked(() => { using var command = Command("DELETE FROM runs WHERE id = @id AND finished_at IS NOT NULL", [("@id", id)]); return command.ExecuteNonQuery(); }) != 1)
            throw new InvalidOperationException("Only a finished run can be deleted.");
    }

    public Task SaveOperationAsync(string id, string json) => Write(
        "INSERT INTO operations(id, saved_at, json) VALUES(@id, @at, @json) ON CONFLICT(id) DO UPDATE SET saved_at = excluded.saved_at, json = excluded.json",
        ("@id", id), ("@at", Now()), ("@json", json));

    public async Task<string?> LoadOperationAsync(string id) =>
        (await Rows("SELECT json FROM operations WHERE id = @id", r => r.GetString(0), ("@id", id))).SingleOrDefault();

    /// <summary>
    /// Each save adds a snapshot. The secrets passed in are masked before anything is written.
    /// </summary>
    public Task SavePackageAsync(TestPackage package, IEnumerable<string> secrets)
    {
        var saved = DateTimeOffset.UtcNow;
        return Write("INSERT INTO packages(id, title, saved_at, saved_ticks, json) VALUES(@id, @title, @at, @ticks, @json)",
            ("@id", Guid.NewGuid().ToString("N")), ("@title", package.Title), ("@at", saved.ToString("o")), ("@ticks", saved.UtcTicks),
            ("@json", new Redaction(secrets).Text(PackageJson.Write(package))));
    }

    public async Task<IReadOnlyList<LibraryEntry>> ListPackagesAsync() =>
        await Rows("SELECT id, title, saved_at FROM packages ORDER BY saved_ticks DESC, rowid DESC",
            r => new LibraryEntry(r.GetString(0), r.GetString(1), DateTimeOffset.Parse(r.GetString(2))));

    public async Task<TestPackage?> LoadPackageAsync(string id) =>
        (await Rows("SELECT json FROM packages WHERE id = @id", r => PackageJson.Read<TestPackage>(r.GetString(0)), ("@id", id))).SingleOrDefault();

    /// <summary>
    /// One recovery draft per workspace; the secrets passed in are masked before it is written.
    /// </summary>
    public Task SaveDraftAsync(WorkspaceDraft draft, IEnumerable<string> secrets) => Write(
        "INSERT INTO drafts(id, saved_at, json) VALUES(1, @at, @json) ON CONFLICT(id) DO UPDATE SET saved_at = excluded.saved_at, json = excluded.json",
        ("@at", Now()), ("@json", new Redaction(secrets).Text(PackageJson.Write(draft))));

    public async Task<WorkspaceDraft?> LoadDraftAsync() =>
        (await Rows("SELECT json FROM drafts WHERE id = 1", r => PackageJson.Read<WorkspaceDraft>(r.GetString(0)))).SingleOrDefault();

    /// <summary>
    /// A consistent copy of the database through SQLite's backup API. Encrypted profiles live in
    /// their own files and are not part of it.
    /// </summary>
    public Task BackupAsync(string path) => Locked(() =>
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = temp, Pooling = false }.ToString()))
            {
                target.Open();
                connection.BackupDatabase(target);
            }
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        return true;
    });

    /// <summary>
    /// Counts and versions only: no requests, paths or credentials.
    /// </summary>
    public Task<string> DiagnosticsAsync() => Locked(() =>
    {
        long Count(string sql) { using var command = Command(sql, []); return (long)command.ExecuteScalar()!; }
        return PackageJson.Write(new
        {
            application = typeof(SqliteRunStore).Assembly.GetName().Version?.ToString(3) ?? "unknown",
            runtime = Environment.Version.ToString(),
            os = Environment.OSVersion.Platform.ToString(),
            sqlite = connection.ServerVersion,
            runs = Count("SELECT COUNT(*) FROM runs"),
            unfinishedRuns = Count("SELECT COUNT(*) FROM runs WHERE finished_at IS NULL"),
            operations = Count("SELECT COUNT(*) FROM operations"),
            libraryPackages = Count("SELECT COUNT(*) FROM packages"),
            draftSaved = Count("SELECT COUNT(*) FROM drafts") > 0
        });
    });

    public void Dispose()
    {
        connection.Dispose();
        owner.Dispose();
        gate.Dispose();
    }
}
