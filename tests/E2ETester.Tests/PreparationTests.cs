using System.Text;
using System.Text.Json;
using E2ETester.Application;
using E2ETester.Core;
using E2ETester.Infrastructure;

namespace E2ETester.Tests;

public class PreparationTests
{
    [Theory]
    [InlineData(DatabaseProvider.Sqlite)]
    [InlineData(DatabaseProvider.MySql)]
    public async Task A_database_value_is_applied_and_restored_and_a_third_party_change_is_refused(DatabaseProvider provider)
    {
        var profile = DatabaseTests.Profile(provider, readOnly: false);
        var table = await DatabaseTests.Table(profile, "id INTEGER PRIMARY KEY, permissions INTEGER", "(1, 15), (2, 15)");
        var plan = new PreparationPlan { ConnectionRef = "db", Provider = provider, Table = table, KeyJson = "1", ValueJson = "4" };
        var target = new DatabasePreparationTarget(profile);
        var entry = new PreparationRecovery { Plan = plan, OriginalJson = await target.ReadAsync(plan, default) };
        var saves = new List<string>();
        Task Persist() { saves.Add(entry.Status); return Task.CompletedTask; }

        await Preparations.ApplyAsync(entry, target, Persist, default);
        Assert.Equal(("15", "4", "applied"), (entry.OriginalJson, await target.ReadAsync(plan, default), entry.Status));
        Assert.Equal(["pending", "applied"], saves);
        Assert.Equal("15", await target.ReadAsync(plan with { KeyJson = "2" }, default));
        await Preparations.RestoreAsync(entry, target, Persist, default);
        Assert.Equal(("15", "restored"), (await target.ReadAsync(plan, default), entry.Status));

        var again = new PreparationRecovery { Plan = plan, OriginalJson = "15" };
        await Preparations.ApplyAsync(again, target, Persist, default);
        await DatabaseTests.Execute(profile, $"UPDATE {table} SET permissions = 7 WHERE id = 1");
        await Assert.ThrowsAsync<InvalidOperationException>(() => Preparations.RestoreAsync(again, target, Persist, default));
        Assert.Equal(("7", "applied"), (await target.ReadAsync(plan, default), again.Status));
        // Apply refuses when the value is no longer what was read.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Preparations.ApplyAsync(new PreparationRecovery { Plan = plan, OriginalJson = "15" }, target, Persist, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new DatabasePreparationTarget(profile with { ReadOnlyCredentialsConfirmed = true }).ReadAsync(plan, default));
    }

    [Fact]
    public async Task An_api_value_is_replaced_with_its_etag_and_verified()
    {
        var permissions = "15"; var version = 1;
        using var api = new TestApi(async (request, body, response) =>
        {
            if (request.HttpMethod == "PATCH")
            {
                if (request.Headers["If-Match"] != $"\"v{version}\"") { await TestApi.Reply(response, 412, "{}"); return; }
                permissions = JsonDocument.Parse(body).RootElement.GetProperty("permissions").GetRawText(); version++;
            }
            response.AppendHeader("ETag", $"\"v{version}\"");
            await TestApi.Reply(response, 200, "{\"user\":{\"permissions\":" + permissions + "}}");
        });
        var plan = new PreparationPlan
        {
            Kind = PreparationKind.ApiValue, ValuePointer = "/user/permissions", ValueJson = "4",
            CaptureRequest = new() { Url = "/users/1", IdentityRef = "admin" },
            UpdateRequest = new() { Method = "PATCH", Url = "/users/1", IdentityRef = "admin", SendBody = true, Body = "{\"permissions\":{{valueJson}}}", Headers = [new() { Name = "If-Match", Value = "stale" }, new() { Name = "X-Api-Key", Value = "key-123" }] }
        };
        var audit = new List<PreparationHttpAudit>();
        var identities = new List<string>();
        var target = new ApiPreparationTarget(api.BaseUrl, new HttpTransport(10_000),
            (alias, _) => { identities.Add(alias); return Task.FromResult(new IdentitySession(alias, AuthKind.Bearer, "admin-token")); }, audit.Add);
        var entry = new PreparationRecovery { Plan = plan, OriginalJson = await target.ReadAsync(plan, default) };
        await Preparations.ApplyAsync(entry, target, () => Task.CompletedTask, default);
        Assert.Equal(("4", 2), (permissions, version));
        Assert.Equal(["\"v1\""], api.Received.Where(r => r.Method == "PATCH").Select(r => r.Headers["If-Match"]));
        Assert.All(identities, alias => Assert.Equal("admin", alias));
        Assert.Contains(audit, a => a.Method == "PATCH" && a.StatusCode == 200 && a.Outcome == "succeeded");
        Assert.DoesNotContain("key-123", Preparations.Audit(entry, ["admin-token"]).ExecutionJson);
        await Preparations.RestoreAsync(entry, target, () => Task.CompletedTask, default);
        Assert.Equal("15", permissions);

        // Without an ETag the update is sent only when the package allows it.
        using var plain = new TestApi((request, body, response) => TestApi.Reply(response, 200, "{\"user\":{\"permissions\":15}}"));
        var unconditional = new ApiPreparationTarget(plain.BaseUrl, new HttpTransport(10_000), (alias, _) => Task.FromResult(new IdentitySession(alias, AuthKind.None)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => unconditional.ReplaceAsync(plan, "15", "4", default));
        Assert.DoesNotContain(plain.Received, r => r.Method == "PATCH");
    }
}
