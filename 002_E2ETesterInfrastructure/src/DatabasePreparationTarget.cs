/*
 * Reads and conditionally overwrites one scalar cell, located by the plan's table, key column and
 * value column, over a fresh connection matched to a DatabaseConnectionProfile. Connect guards
 * both operations: it rejects plans that still carry an identity key binding, validates the plan,
 * and requires the profile alias and provider to match and the read-only flag to be off. ReadAsync
 * does one unlocked read, while ReplaceAsync reads, compares, updates and re-reads inside one
 * transaction and commits only when every step agrees. Both turn MySQL protocol faults into a
 * message naming the step that was running.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using E2ETester.Application;
using E2ETester.Core;
using MySqlConnector;

namespace E2ETester.Infrastructure;

/// <summary>Reads and replaces a single preparation value through a write-enabled database connection.</summary>
public sealed class DatabasePreparationTarget(DatabaseConnectionProfile profile) : IPreparationTarget
{
    /// <summary>
    /// The identity-binding check runs before Preparations.Validate, so an unresolved account is
    /// reported before any other plan problem. MySQL and SQLite connections are built with pooling
    /// off, so disposing them closes the physical connection. SQLite is opened in ReadWrite mode,
    /// which does not create a missing file. Other providers come from
    /// DatabaseExecutor.CreateConnection unchanged.
    /// </summary>
    DbConnection Connect(PreparationPlan plan)
    {
        if (IdentityBindings.KeyBinding(plan) is not null)
        {
            throw new InvalidOperationException("Resolve the signed-in account before accessing its preparation target.");
        }
        Preparations.Validate(plan);
        if (profile.Alias != plan.ConnectionRef || profile.Provider != plan.Provider)
        {
            throw new InvalidOperationException("Choose the connection named by the preparation.");
        }
        if (profile.ReadOnlyCredentialsConfirmed)
        {
            throw new InvalidOperationException("Preparation needs a write-enabled connection. Leave the read-only account flag off only if the account permits writes.");
        }
        if (profile.Provider == DatabaseProvider.MySql)
        {
            return new MySqlConnection(new MySqlConnectionStringBuilder(profile.ConnectionString)
                { Pooling = false, Pipelining = false }.ToString());
        }
        return profile.Provider == DatabaseProvider.Sqlite
            ? new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(profile.ConnectionString)
                { Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite, Pooling = false }.ToString())
            : DatabaseExecutor.CreateConnection(profile);
    }

    /// <summary>
    /// Dotted names are quoted part by part, so "dbo.Users" becomes [dbo].[Users] on SQL Server,
    /// `dbo`.`Users` on MySQL and "dbo"."Users" for any other provider.
    /// </summary>
    string Quote(string name) => string.Join('.', name.Split('.').Select(part => profile.Provider switch
    {
        DatabaseProvider.SqlServer => "[" + part + "]",
        DatabaseProvider.MySql => "`" + part + "`",
        _ => "\"" + part + "\""
    }));

    /// <summary>
    /// Maps a JSON scalar to a parameter value: null becomes DBNull, strings and booleans map
    /// directly, and numbers become long when they fit Int64, otherwise decimal; for example 42
    /// gives 42L and 4.5 gives 4.5m.
    /// </summary>
    static object Value(string json)
    {
        var scalar = Preparations.Scalar(json);
        return scalar.ValueKind switch
        {
            JsonValueKind.Null => DBNull.Value,
            JsonValueKind.String => scalar.GetString()!,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => scalar.TryGetInt64(out var integer) ? integer : scalar.GetDecimal()
        };
    }

    static void Add(DbCommand command, string name, string json)
    {
        var parameter = command.CreateParameter(); parameter.ParameterName = name; parameter.Value = Value(json);
        command.Parameters.Add(parameter);
    }

    public async Task<string> ReadAsync(PreparationPlan plan, CancellationToken token)
    {
        // The stage is advanced before each step, so a protocol error reports the step that was
        // running when it failed.
        var stage = "opening the database connection";
        try
        {
            await using var connection = Connect(plan);
            await connection.OpenAsync(token);
            stage = "reading the preparation target";
            return await Read(connection, null, plan, token);
        }
        catch (Exception error) when (IsProtocolError(error))
        {
            throw ProtocolFailure(stage);
        }
    }

    async Task<string> Read(DbConnection connection, DbTransaction? transaction, PreparationPlan plan, CancellationToken token)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction; command.CommandTimeout = 30;
        // Only MySQL inside a transaction gets FOR UPDATE; other providers get no lock clause, and
        // ReplaceAsync opens them at Serializable isolation instead.
        var lockClause = transaction is not null && profile.Provider == DatabaseProvider.MySql ? " FOR UPDATE" : "";
        command.CommandText = $"SELECT {Quote(plan.ValueColumn)} FROM {Quote(plan.Table)} WHERE {Quote(plan.KeyColumn)} = @key" + lockClause;
        Add(command, "@key", plan.KeyJson);
        await using var reader = await command.ExecuteReaderAsync(token);
        if (!await reader.ReadAsync(token)) throw new InvalidOperationException("Preparation target was not found.");
        // A database null comes back as the JSON text "null"; any other value is serialized to
        // JSON so it can be compared with the plan's JSON strings.
        var value = reader.IsDBNull(0) ? "null" : JsonSerializer.Serialize(reader.GetValue(0));
        Preparations.Scalar(value);
        // A second row means the key is not unique, so the read fails instead of returning the
        // first row's value.
        if (await reader.ReadAsync(token)) throw new InvalidOperationException("Preparation key matched multiple rows. Use a unique key.");
        return value;
    }

    public async Task ReplaceAsync(PreparationPlan plan, string expectedJson, string replacementJson, CancellationToken token)
    {
        var stage = "opening the database connection";
        try
        {
            await using var connection = Connect(plan);
            await connection.OpenAsync(token);
            // MySQL uses RepeatableRead together with the FOR UPDATE row lock from Read; other
            // providers use Serializable.
            var isolation = profile.Provider == DatabaseProvider.MySql ? IsolationLevel.RepeatableRead : IsolationLevel.Serializable;
            stage = "starting the preparation transaction";
            await using var transaction = await connection.BeginTransactionAsync(isolation, token);
            stage = "locking and checking the preparation target";
            var current = await Read(connection, transaction, plan, token);
            // Acts as a compare-and-swap: the stored value must still equal expectedJson,
            // otherwise nothing is written.
            if (!Preparations.Equal(current, expectedJson)) throw new InvalidOperationException("Preparation target changed. No value was overwritten.");
            // If the value already equals the replacement, the method returns without writing, and
            // the transaction is disposed without a commit.
            if (Preparations.Equal(current, replacementJson)) return;
            await using var command = connection.CreateCommand();
            command.Transaction = transaction; command.CommandTimeout = 30;
            // The WHERE clause checks the original value again, with an explicit IS NULL branch
            // because NULL = NULL is not true in SQL.
            command.CommandText = $"UPDATE {Quote(plan.Table)} SET {Quote(plan.ValueColumn)} = @value WHERE {Quote(plan.KeyColumn)} = @key AND ({Quote(plan.ValueColumn)} = @original OR ({Quote(plan.ValueColumn)} IS NULL AND @original IS NULL))";
            Add(command, "@value", replacementJson); Add(command, "@key", plan.KeyJson); Add(command, "@original", expectedJson);
            stage = "updating the preparation target";
            // Throwing here leaves the transaction uncommitted, so disposing it rolls the update
            // back.
            if (await command.ExecuteNonQueryAsync(token) != 1) throw new InvalidOperationException("Preparation did not update exactly one row; transaction rolled back.");
            stage = "verifying the updated preparation target";
            // Re-reading inside the same transaction catches a stored value that differs from the
            // replacement, for example after the database converts the type.
            if (!Preparations.Equal(await Read(connection, transaction, plan, token), replacementJson))
            {
                throw new InvalidOperationException("The database did not retain the expected value; transaction rolled back.");
            }
            stage = "committing the preparation transaction";
            await transaction.CommitAsync(token);
            // The stage changes after the commit because the await using disposals run next; a
            // protocol error there is reported as closing, since the write may already be
            // committed.
            stage = "closing the preparation connection";
        }
        catch (Exception error) when (IsProtocolError(error))
        {
            throw ProtocolFailure(stage);
        }
    }

    /// <summary>
    /// Walks the whole InnerException chain and matches the exception type by name or the
    /// out-of-order packet text in the message.
    /// </summary>
    static bool IsProtocolError(Exception error)
    {
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            if (current.GetType().Name == "MySqlProtocolException" ||
                current.Message.Contains("Packet received out-of-order", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    static InvalidOperationException ProtocolFailure(string stage) => new(
        $"MySQL protocol error while {stage}. Check database/proxy compatibility. No operation was retried. If recovery is pending, use Restore changes before preparing again; a write may have completed.");
}
