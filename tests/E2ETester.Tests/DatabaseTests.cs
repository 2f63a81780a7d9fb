using System.Data.Common;
using System.Text.Json;
using E2ETester.Application;
using E2ETester.Core;
using E2ETester.Infrastructure;

namespace E2ETester.Tests;

/// <summary>
/// SQLite runs in-process; MariaDB and PostgreSQL are the servers .ci/run starts, reached through
/// E2E_MARIADB and E2E_POSTGRES. A missing server fails the test.
/// </summary>
public class DatabaseTests
{
    internal static DatabaseConnectionProfile Profile(DatabaseProvider provider, bool readOnly = true) => new("db", provider, provider switch
    {
        DatabaseProvider.Sqlite => "Data Source=" + Path.Combine(Directory.CreateTempSubdirectory("sqlite").FullName, "test.db"),
        DatabaseProvider.MySql => Environment.GetEnvironmentVariable("E2E_MARIADB"),
        _ => Environment.GetEnvironmentVariable("E2E_POSTGRES")
    } ?? throw new InvalidOperationException($"Start the {provider} server and export its connection string (see .ci/run)."), readOnly);

    /// <summary>
    /// Creates a table of its own for the test through a writable connection, so servers can be shared.
    /// </summary>
    internal static async Task<string> Table(DatabaseConnectionProfile profile, string columns, string rows)
    {
        var table = "t_" + Guid.NewGuid().ToString("N")[..12];
        await using DbConnection connection = profile.Provider == DatabaseProvider.Sqlite
            ? new Microsoft.Data.Sqlite.SqliteConnection(profile.ConnectionString) : DatabaseExecutor.CreateConnection(profile);
        await connection.OpenAsync();
        foreach (var sql in new[] { $"CREATE TABLE {table} ({columns})", $"INSERT INTO {table} VALUES {rows}" })
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            await command.ExecuteNonQueryAsync();
        }
        return table;
    }

    internal static async Task Execute(DatabaseConnectionProfile profile, string sql)
    {
        await using DbConnection connection = profile.Provider == DatabaseProvider.Sqlite
            ? new Microsoft.Data.Sqlite.SqliteConnection(profile.ConnectionString) : DatabaseExecutor.CreateConnection(profile);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync();
    }

    [Theory]
    [InlineData(DatabaseProvider.Sqlite)]
    [InlineData(DatabaseProvider.MySql)]
    [InlineData(DatabaseProvider.PostgreSql)]
    public async Task A_query_returns_rows_and_a_fixture_row_is_picked(DatabaseProvider provider)
    {
        var profile = Profile(provider);
        var table = await Table(profile, "id INTEGER, name VARCHAR(40), price DECIMAL(8,2), blob_col " + (provider == DatabaseProvider.PostgreSql ? "BYTEA" : "BLOB"),
            provider == DatabaseProvider.PostgreSql ? "(1, 'first', 2.50, '\\x00ff'), (2, 'second', NULL, NULL), (3, 'third', 1, NULL)" : "(1, 'first', 2.50, X'00FF'), (2, 'second', NULL, NULL), (3, 'third', 1, NULL)");
        var query = new QueryDefinition { ConnectionRef = "db", Provider = provider, Sql = $"SELECT id, name, price, blob_col FROM {table} WHERE id < @limit ORDER BY id",
            Parameters = [new() { Name = "limit", Type = ParameterType.Int64, Value = "{{response./limit}}" }] };
        var evidence = await new DatabaseQueries(new DatabaseExecutor()).ExecuteAsync(query, profile, default, null, "{\"limit\":3}");
        Assert.Null(evidence.Result.Error);
        Assert.Equal(["id", "name", "price", "blob_col"], evidence.Result.Columns.Select(c => c.Name));
        Assert.Equal(2, evidence.Result.Rows.Count);
        Assert.Equal(2.5m, evidence.Result.Rows[0]["price"].GetDecimal());
        Assert.Equal("AP8=", evidence.Result.Rows[0]["blob_col"].GetString());
        Assert.Equal(JsonValueKind.Null, evidence.Result.Rows[1]["price"].ValueKind);
        Assert.Equal("{{response./limit}}", query.Parameters[0].Value);

        var fixture = DatabaseQueries.SelectFixture(evidence, 1);
        Assert.Equal("/items/2/second", ValueBindings.Request(new RequestDefinition { Url = "/items/{{fixture.id}}/{{fixture.name}}" }, fixture).Url);
        Assert.Throws<InvalidOperationException>(() => DatabaseQueries.SelectFixture(evidence, 2));
        Assert.Null((await new DatabaseExecutor().TestConnectionAsync(profile, default)).ErrorCode);
    }

    [Fact]
    public async Task Sqlite_refuses_writes_and_limits_are_reported()
    {
        var profile = Profile(DatabaseProvider.Sqlite);
        var table = await Table(profile, "id INTEGER", "(1), (2), (3)");
        var executor = new DatabaseExecutor();
        var write = await executor.ExecuteAsync(new QueryDefinition { ConnectionRef = "db", Sql = $"DELETE FROM {table}" }, profile, default);
        Assert.Equal("database_error", write.ErrorCode);
        Assert.Equal("multiple_statements", (await executor.ExecuteAsync(new QueryDefinition { Sql = "SELECT 1; SELECT 2" }, profile, default)).ErrorCode);
        var limited = await executor.ExecuteAsync(new QueryDefinition { Sql = $"SELECT id FROM {table}", RowLimit = 2 }, profile, default);
        Assert.Equal(("rows_limited", true, 2), (limited.ErrorCode, limited.Truncated, limited.Rows.Count));
        Assert.Equal(3, (await executor.ExecuteAsync(new QueryDefinition { Sql = $"SELECT COUNT(*) AS n FROM {table}" }, profile, default)).Rows[0]["n"].GetInt32());
        var badParameter = await executor.ExecuteAsync(new QueryDefinition { Sql = "SELECT @id", Parameters = [new() { Name = "id", Type = ParameterType.Guid, Value = "nope" }] }, profile, default);
        Assert.Equal("configuration_error", badParameter.ErrorCode);
        var tooLarge = await executor.ExecuteAsync(new QueryDefinition { Sql = "SELECT @id", Parameters = [new() { Name = "id", Type = ParameterType.Int64, Value = "99999999999999999999" }] }, profile, default);
        Assert.Equal("configuration_error", tooLarge.ErrorCode);
        var unreachable = await executor.TestConnectionAsync(new DatabaseConnectionProfile("db", DatabaseProvider.PostgreSql, "Host=127.0.0.1;Port=9;Username=x;Password=y;Timeout=2"), default);
        Assert.Equal("connection_failed", unreachable.ErrorCode);
    }

    [Fact]
    public async Task Large_cells_keep_what_fits_and_say_what_was_left_out()
    {
        var profile = Profile(DatabaseProvider.Sqlite);
        await Table(profile, "id INTEGER", "(1)");
        var result = await new DatabaseExecutor().ExecuteAsync(new QueryDefinition { Sql = "SELECT printf('%.100000c', 'x') AS text, zeroblob(70000) AS blob, json('{\"a\":[1,2]}') AS doc" }, profile, default);
        Assert.Null(result.Error);
        var text = result.Rows[0]["text"].GetString()!;
        Assert.StartsWith(new string('x', 65_536) + " … [34,464 more characters left out]", text);
        Assert.Equal("[binary value of 70,000 bytes left out]", result.Rows[0]["blob"].GetString());
        Assert.Equal("{\"a\":[1,2]}", result.Rows[0]["doc"].GetString());
    }

    [Fact]
    public async Task A_required_database_check_turns_the_verdict_after_polling()
    {
        using var api = new TestApi((request, body, response) => TestApi.Reply(response, 201, "{\"id\":5}"));
        var profile = Profile(DatabaseProvider.Sqlite);
        var table = await Table(profile, "id INTEGER, status TEXT", "(5, 'pending')");
        using var store = new SqliteRunStore(Directory.CreateTempSubdirectory("run").FullName);
        var coordinator = new RunCoordinator(store, new HttpTransport(1_000));
        var package = new TestPackage
        {
            Queries = [new QueryDefinition { Id = "status", ConnectionRef = "db", Sql = $"SELECT status FROM {table} WHERE id = @id", Parameters = [new() { Name = "id", Type = ParameterType.Int64, Value = "{{response./id}}" }] }],
            Cases = [new TestCase { Id = "order", Request = new RequestDefinition { Method = "POST", Url = "/orders" }, Assertions = [new Assertion { Expected = "201" }],
                DatabaseChecks = [new DatabaseCheck { Id = "done", QueryId = "status", Kind = DatabaseCheckKind.ScalarEquals, Column = "status", ExpectedJson = "\"done\"", PollTimeoutSeconds = 10, PollIntervalMilliseconds = 100 }] }]
        };
        var run = await coordinator.StartAsync(package, api.BaseUrl);
        var test = run.Package.Cases[0];
        var attempt = await coordinator.ExecuteAsync(run, test, test.Request, test.Assertions, new IdentitySession("none", AuthKind.None), default);
        Assert.Equal(Verdict.Inconclusive, attempt.Verdict);

        var later = Task.Delay(400).ContinueWith(_ => Execute(profile, $"UPDATE {table} SET status = 'done'")).Unwrap();
        await coordinator.VerifyDatabaseAsync(run, attempt, new DatabaseQueries(new DatabaseExecutor()), [profile], default);
        await later;
        Assert.Equal(Verdict.Pass, attempt.Verdict);
        Assert.True(attempt.DatabaseEvidence.Count > 1);
        Assert.Equal(Verdict.Pass, attempt.Checks.Single(c => c.Id == "db:done").Verdict);

        // A polled mismatch still fails when the poll limit runs out (never a cancelled query);
        // without polling it fails at once; a missing connection leaves it inconclusive.
        attempt.DatabasePlans[0] = attempt.DatabasePlans[0] with { Check = attempt.DatabasePlans[0].Check with { ExpectedJson = "\"shipped\"", PollTimeoutSeconds = 1, PollIntervalMilliseconds = 300 } };
        for (var i = 0; i < 3; i++)
        {
            await coordinator.VerifyDatabaseAsync(run, attempt, new DatabaseQueries(new DatabaseExecutor()), [profile], default);
            Assert.Equal((null, Verdict.Fail), (attempt.DatabaseEvidence[^1].Result.ErrorCode, attempt.Verdict));
        }
        attempt.DatabasePlans[0] = attempt.DatabasePlans[0] with { Check = attempt.DatabasePlans[0].Check with { ExpectedJson = "\"shipped\"", PollTimeoutSeconds = 0 } };
        await coordinator.VerifyDatabaseAsync(run, attempt, new DatabaseQueries(new DatabaseExecutor()), [profile], default);
        Assert.Equal(Verdict.Fail, attempt.Verdict);
        await coordinator.VerifyDatabaseAsync(run, attempt, new DatabaseQueries(new DatabaseExecutor()), [], default);
        Assert.Equal(("prerequisite_unavailable", Verdict.Inconclusive), (attempt.DatabaseEvidence[^1].Result.ErrorCode, attempt.Verdict));
        Assert.Equal(Verdict.Inconclusive, (await store.LoadAsync(run.Id))!.Attempts[0].Verdict);
    }

    [Fact]
    public async Task Connection_details_build_a_working_connection_string_and_read_it_back()
    {
        var server = Profile(DatabaseProvider.PostgreSql);
        var (details, password) = DatabaseConnectionDetails.Read(server);
        Assert.Equal(("127.0.0.1", 15432, "e2e", "e2e"), (details.Host, details.Port, details.Database, details.Username));
        // Editing keeps options the form does not show, such as the command timeout.
        var edited = (details with { Database = "postgres" }).Build(password, server.ConnectionString + ";Command Timeout=17");
        Assert.Contains("Command Timeout=17", edited);
        Assert.Null((await new DatabaseExecutor().TestConnectionAsync(server with { ConnectionString = edited }, default)).ErrorCode);
        // A template without credentials keeps host and database only.
        var template = PackageJson.Read<DatabaseConnectionDetails>(PackageJson.Write(details with { Username = "" }));
        var mySql = new MySqlConnector.MySqlConnectionStringBuilder((template with { Provider = DatabaseProvider.MySql, Port = 0 }).Build("", null));
        Assert.Equal(("127.0.0.1", "e2e", "", "", 3306u), (mySql.Server, mySql.Database, mySql.UserID, mySql.Password, mySql.Port));
        Assert.Equal("x.db", DatabaseConnectionDetails.Read(new DatabaseConnectionProfile("f", DatabaseProvider.Sqlite, new DatabaseConnectionDetails { Provider = DatabaseProvider.Sqlite, File = "x.db" }.Build(null, null))).Database.File);
    }
}
