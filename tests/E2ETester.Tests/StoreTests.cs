using E2ETester.Application;
using E2ETester.Core;
using E2ETester.Infrastructure;
using Microsoft.Data.Sqlite;

namespace E2ETester.Tests;

public class StoreTests
{
    [Fact]
    public async Task Library_drafts_backups_and_diagnostics_keep_no_secrets()
    {
        var workspace = Directory.CreateTempSubdirectory("store").FullName;
        using var store = new SqliteRunStore(workspace);
        var package = new TestPackage { Title = "Shop", Cases = [new TestCase { Id = "a", Request = new RequestDefinition { Headers = [new() { Name = "X-Key", Value = "key-778" }] } }] };
        await store.SavePackageAsync(package, ["key-778"]);
        await store.SavePackageAsync(new TestPackage { Title = "Shop v2" }, []);
        var library = await store.ListPackagesAsync();
        Assert.Equal(["Shop v2", "Shop"], library.Select(e => e.Title));
        var saved = (await store.LoadPackageAsync(library[1].Id))!;
        Assert.Equal(("a", "[REDACTED]"), (saved.Cases[0].Id, saved.Cases[0].Request.Headers[0].Value));
        Assert.Null(await store.LoadPackageAsync("missing"));

        Assert.Null(await store.LoadDraftAsync());
        await store.SaveDraftAsync(new WorkspaceDraft { SelectedCaseId = "a", Edited = package, QueryDraft = new QueryDefinition { Sql = "SELECT 2" } }, ["key-778"]);
        var draft = (await store.LoadDraftAsync())!;
        Assert.Equal(("a", "SELECT 2", "[REDACTED]"), (draft.SelectedCaseId, draft.QueryDraft!.Sql, draft.Edited.Cases[0].Request.Headers[0].Value));

        await store.SaveAsync(new TestRun { Id = "open" });
        await store.SaveAsync(new TestRun { Id = "done", FinishedAt = DateTimeOffset.UtcNow });
        await store.SaveOperationAsync("query:1", "{\"state\":\"finished\"}");
        Assert.Equal("{\"state\":\"finished\"}", await store.LoadOperationAsync("query:1"));
        Assert.Null(await store.LoadOperationAsync("query:2"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.DeleteFinishedAsync("open"));
        await store.DeleteFinishedAsync("done");
        Assert.Equal(["open"], (await store.ListAsync()).Select(r => r.Id));

        var backup = Path.Combine(workspace, "backup.db");
        await store.BackupAsync(backup);
        using (var copy = new SqliteConnection("Data Source=" + backup + ";Pooling=False"))
        {
            copy.Open();
            using var command = copy.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM runs";
            Assert.Equal(1L, command.ExecuteScalar());
        }
        var diagnostics = await store.DiagnosticsAsync();
        Assert.Contains("\"unfinishedRuns\": 1", diagnostics);
        Assert.DoesNotContain(workspace, diagnostics);
        Assert.All(Directory.GetFiles(workspace, "*.db*"), file => Assert.DoesNotContain("key-778", File.ReadAllText(file)));
    }
}
