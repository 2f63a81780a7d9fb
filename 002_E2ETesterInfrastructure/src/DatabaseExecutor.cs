/*
 * Runs either one SQL statement or a connection probe against SQLite, SQL Server, MySQL/MariaDB or
 * PostgreSQL, and reports the outcome as a QueryResult, with known failures turned into error
 * codes. Both public entry points move the work onto the thread pool, build the connection through
 * CreateConnection, and link the caller's token to a timer. Later, the catch clauses read the
 * caller's token to tell a user cancel from a timeout. On the query path, typed parameters go
 * through ParameterValue, SQLite statements are limited by an authorizer, and each row goes to
 * StructuredValues.RowToJson under the fixed size limits. The probe adds a driver-specific hint
 * from DiagnosticCode to its failure message.
 */
using E2ETester.Application;
using E2ETester.Core;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Text.Json;

namespace E2ETester.Infrastructure;

public sealed class DatabaseExecutor : IDatabaseExecutor
{
    /// <summary>
    /// The caller's token goes to ExecuteCoreAsync, not to Task.Run, so a cancel shows up as a
    /// QueryResult with ErrorCode "cancelled" rather than as a cancelled task.
    /// </summary>
    public Task<QueryResult> ExecuteAsync(QueryDefinition query, DatabaseConnectionProfile profile, CancellationToken cancellationToken) => Task.Run(() => ExecuteCoreAsync(PackageJson.Clone(query), profile, cancellationToken));

    /// <summary>
    /// Opens a connection and runs SELECT 1 under a fixed 15-second limit; success is a QueryResult
    /// with only StartedAt and DurationMs set.
    /// </summary>
    public Task<QueryResult> TestConnectionAsync(DatabaseConnectionProfile profile, CancellationToken callerToken) => Task.Run(async () =>
    {
        var started = DateTimeOffset.UtcNow;
        var clock = Stopwatch.StartNew();
        // The clock is read when the failure is built, so DurationMs includes the time spent on
        // the failed open or command.
        static QueryResult Failure(string code, string error, DateTimeOffset started, Stopwatch clock) => new() { StartedAt = started, DurationMs = clock.ElapsedMilliseconds, ErrorCode = code, Error = error };
        // If callerToken is cancelled, the probe reports "cancelled"; if only the 15-second timer
        // fired, it reports "timeout".
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(callerToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            await using var connection = CreateConnection(profile);
            await connection.OpenAsync(timeout.Token);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT 1";
            // CommandTimeout is in seconds and matches the token limit, so the driver also stops
            // the command after 15 seconds.
            command.CommandTimeout = 15;
            // The scalar is discarded; completing the round trip is the whole test.
            await command.ExecuteScalarAsync(timeout.Token);
            return new QueryResult { StartedAt = started, DurationMs = clock.ElapsedMilliseconds };
        }
        catch (OperationCanceledException) { return Failure(callerToken.IsCancellationRequested ? "cancelled" : "timeout", "Connection test stopped. Check the server address, port, VPN and firewall if it timed out.", started, clock); }
        catch (DbException) when (timeout.IsCancellationRequested) { return Failure(callerToken.IsCancellationRequested ? "cancelled" : "timeout", "Connection test stopped. Check the server address, port, VPN and firewall if it timed out.", started, clock); }
        catch (Exception ex) when (ex is DbException or ArgumentException or FormatException or InvalidOperationException or IOException or System.Security.Authentication.AuthenticationException) { return Failure("connection_failed", "Could not connect. Check server/port, database, credentials and TLS settings. " + DiagnosticCode(ex), started, clock); }
    });

    /// <summary>
    /// Returns a hint for the connection failure message, giving TLS problems priority over driver
    /// error numbers.
    /// </summary>
    private static string DiagnosticCode(Exception ex)
    {
        // Walks the whole InnerException chain, so a TLS cause wrapped inside a driver exception
        // is still found.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            // For example, a MySqlException whose inner exception's message contains "certificate"
            // yields the TLS hint rather than the MySQL error number.
            if (current is System.Security.Authentication.AuthenticationException || current.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase) || current.Message.Contains("TLS", StringComparison.OrdinalIgnoreCase) || current.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase))
                return "TLS negotiation failed. Check the server's TLS support, certificate and configured SSL mode.";
        }
        // Only the outermost exception's type is matched here; inner exceptions were used only for
        // the TLS check above.
        return ex switch
        {
            MySqlConnector.MySqlException mysql => $"MySQL/MariaDB error {mysql.Number}, SQLSTATE {mysql.SqlState ?? "unknown"}.",
            Microsoft.Data.SqlClient.SqlException sqlServer => $"SQL Server error {sqlServer.Number}.",
            Npgsql.PostgresException postgres => "PostgreSQL SQLSTATE " + postgres.SqlState + ".",
            Microsoft.Data.Sqlite.SqliteException sqlite => $"SQLite error {sqlite.SqliteErrorCode}.",
            System.Security.Authentication.AuthenticationException => "TLS authentication failed.",
            ArgumentException or FormatException => "The connection settings have an invalid format.",
            _ => "The driver could not complete the connection."
        };
    }

    /// <summary>
    /// SQLite connection strings are rebuilt with read-only mode and pooling off; other providers
    /// get the profile string unchanged; an unknown provider throws InvalidDataException, which
    /// ExecuteCoreAsync reports as "unsupported_provider".
    /// </summary>
    public static DbConnection CreateConnection(DatabaseConnectionProfile profile) => profile.Provider switch
    {
        DatabaseProvider.Sqlite => new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(profile.ConnectionString) { Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly, Pooling = false }.ToString()),
        DatabaseProvider.SqlServer => new Microsoft.Data.SqlClient.SqlConnection(profile.ConnectionString),
        DatabaseProvider.MySql => new MySqlConnector.MySqlConnection(profile.ConnectionString),
        DatabaseProvider.PostgreSql => new Npgsql.NpgsqlConnection(profile.ConnectionString),
        _ => throw new InvalidDataException("Unsupported database provider.")
    };

    /// <summary>
    /// Limits of one result. No setting changes them; each row gets the response budget less 128 KiB.
    /// </summary>
    const int MaxResponseBytes = 1_048_576, MaxCellCharacters = 65_536, MaxStringBytes = 262_144, BlobMaxBytes = 65_536, MaxItems = 1_000, MaxDepth = 32;

    /// <summary>
    /// Validates the SQL, opens the connection, installs cancel hooks (plus an authorizer for
    /// SQLite), binds parameters and reads rows up to RowLimit. The catch clauses are ordered so
    /// that any DbException or other exception raised after the timer or caller cancelled is
    /// reported as "cancelled" or "timeout" before the type-specific mappings apply.
    /// </summary>
    private static async Task<QueryResult> ExecuteCoreAsync(QueryDefinition query, DatabaseConnectionProfile profile, CancellationToken callerToken)
    {
        var started = DateTimeOffset.UtcNow;
        var clock = Stopwatch.StartNew();
        static QueryResult Failure(string code, string error, DateTimeOffset started, Stopwatch clock) => new() { StartedAt = started, DurationMs = clock.ElapsedMilliseconds, ErrorCode = code, Error = error };

        // These are declared outside the try block so the finally block can dispose whatever was
        // created; disposing a default registration does nothing.
        CancellationTokenSource? timeout = null;
        DbConnection? connection = null;
        DbCommand? command = null;
        CancellationTokenRegistration interruptRegistration = default; CancellationTokenRegistration cancelRegistration = default;
        try
        {
            timeout = CancellationTokenSource.CreateLinkedTokenSource(callerToken);
            var token = timeout.Token;
            // TimeoutSeconds is in seconds and also becomes the command's CommandTimeout below.
            timeout.CancelAfter(TimeSpan.FromSeconds(query.TimeoutSeconds));
            var sql = query.Sql.Trim();
            // Trim removes only whitespace, so "SELECT 1;" is rejected for its trailing semicolon,
            // as is a semicolon inside a string literal.
            if (sql.Contains(';', StringComparison.Ordinal)) return Failure("multiple_statements", "Save and execute exactly one SQL statement.", started, clock);

            connection = CreateConnection(profile);
            await connection.OpenAsync(token);
            // For SQLite, cancelling the token calls sqlite3_interrupt on the native handle; the
            // null check skips connections without an open handle.
            interruptRegistration = token.Register(() =>
            {
                if (connection is Microsoft.Data.Sqlite.SqliteConnection sqliteConnection && sqliteConnection.Handle is not null)
                    SQLitePCL.raw.sqlite3_interrupt(sqliteConnection.Handle);
            });

            if (connection is Microsoft.Data.Sqlite.SqliteConnection sqlite)
            {
                // The authorizer admits only the action codes listed below; every other action
                // gets SQLITE_DENY, which SQLite treats as a denial of the whole statement at prepare
                // time.
                SQLitePCL.raw.sqlite3_set_authorizer(sqlite.Handle, (object userData, int action, string pragma, string function, string database, string trigger) =>
                {
                    var allowed = action is SQLitePCL.raw.SQLITE_READ or SQLitePCL.raw.SQLITE_SELECT or SQLitePCL.raw.SQLITE_TRANSACTION or SQLitePCL.raw.SQLITE_RECURSIVE
                        || (action == SQLitePCL.raw.SQLITE_PRAGMA && (pragma == "table_info" || pragma == "table_xinfo"))
                        || (action == SQLitePCL.raw.SQLITE_FUNCTION && function is not ("load_extension" or "writefile" or "readfile"));
                    return allowed ? SQLitePCL.raw.SQLITE_OK : SQLitePCL.raw.SQLITE_DENY;
                }, null);
            }
            command = connection.CreateCommand();
            // Cancellation can race with disposal, so errors from Cancel are swallowed; the
            // finally block disposes both registrations before the command and connection.
            cancelRegistration = token.Register(() => { try { command.Cancel(); } catch (DbException) { } catch (ObjectDisposedException) { } });
            command.CommandText = sql;
            command.CommandTimeout = query.TimeoutSeconds;
            // A parse failure in ParameterValue throws FormatException or OverflowException, which
            // becomes "configuration_error".
            foreach (var parameter in query.Parameters)
            {
                var p = command.CreateParameter();
                p.ParameterName = parameter.Name;
                var (type, value) = ParameterValue(parameter);
                p.DbType = type;
                p.Value = value;
                command.Parameters.Add(p);
            }

            await using var reader = await command.ExecuteReaderAsync(token);
            // A statement that returns no result set is reported as one synthetic row whose
            // RowsAffected column holds reader.RecordsAffected.
            if (reader.FieldCount == 0) return new QueryResult { StartedAt = started, DurationMs = clock.ElapsedMilliseconds, Columns = [new DatabaseColumn("RowsAffected", "integer")], Rows = [new Dictionary<string, JsonElement> { ["RowsAffected"] = JsonSerializer.SerializeToElement(reader.RecordsAffected) }] };

            // Column names and data type names are read once; RowToJson receives this list for
            // every row.
            var columns = Enumerable.Range(0, reader.FieldCount).Select(i => new DatabaseColumn(reader.GetName(i), reader.GetDataTypeName(i))).ToList();
            var rows = new List<Dictionary<string, JsonElement>>();
            while (await reader.ReadAsync(token))
            {
                // The check comes after ReadAsync succeeds, so a truncated result is reported only
                // when at least one more row exists; with RowLimit 100 and exactly 100 rows the
                // result is complete.
                if (rows.Count >= query.RowLimit)
                {
                    return new QueryResult { StartedAt = started, DurationMs = clock.ElapsedMilliseconds, Columns = columns, Rows = rows, Truncated = true, ErrorCode = "rows_limited", Error = $"SQL Viewer returned only the first {query.RowLimit:N0} rows. Narrow the query to see more." };
                }
                // Each row gets a budget of 1,048,576 − 131,072 = 917,504 bytes.
                rows.Add(StructuredValues.RowToJson(reader, columns, MaxResponseBytes - 128 * 1024, MaxCellCharacters, MaxStringBytes, BlobMaxBytes, MaxItems, MaxDepth));
            }
            return new QueryResult { StartedAt = started, DurationMs = clock.ElapsedMilliseconds, Columns = columns, Rows = rows, Truncated = false };
        }
        catch (OperationCanceledException) { return Failure(callerToken.IsCancellationRequested ? "cancelled" : "timeout", callerToken.IsCancellationRequested ? "The query was cancelled." : "The query exceeded the configured execution timeout.", started, clock); }
        catch (DbException) when (timeout?.IsCancellationRequested == true) { return Failure(callerToken.IsCancellationRequested ? "cancelled" : "timeout", callerToken.IsCancellationRequested ? "The query was cancelled." : "The query exceeded the configured execution timeout.", started, clock); }
        catch (DbException) { return Failure("database_error", "The database rejected the query. Check its SQL syntax and permissions.", started, clock); }
        catch (Exception) when (timeout?.IsCancellationRequested == true) { return Failure(callerToken.IsCancellationRequested ? "cancelled" : "timeout", callerToken.IsCancellationRequested ? "The query was cancelled." : "The query exceeded the configured execution timeout.", started, clock); }
        catch (ArgumentException) { return Failure("configuration_error", "The connection profile, query metadata or a parameter is invalid.", started, clock); }
        catch (Exception ex) when (ex is FormatException or OverflowException) { return Failure("configuration_error", "A parameter value could not be converted to its declared type.", started, clock); }
        catch (InvalidDataException) { return Failure("unsupported_provider", "This database provider is not supported.", started, clock); }
        catch (IOException) { return Failure("context_error", "The query context is missing or unreadable.", started, clock); }
        catch (NotSupportedException) { return Failure("unsupported_provider", "This database provider is not installed in the worker.", started, clock); }
        catch (InvalidOperationException) { return Failure("configuration_error", "The connection profile or query cannot be processed.", started, clock); }
        finally { cancelRegistration.Dispose(); interruptRegistration.Dispose(); if (command is not null) await command.DisposeAsync(); if (connection is not null) await connection.DisposeAsync(); timeout?.Dispose(); }
    }

    /// <summary>
    /// Maps a QueryParameter to a DbType and a typed value; parsing uses the invariant culture, so
    /// a Decimal value "1.5" reads the same on every machine locale.
    /// </summary>
    public static (DbType, object) ParameterValue(QueryParameter p)
    {
        // Any parameter type without its own case is sent as DbType.String with its raw text.
        DbType type = p.Type switch { ParameterType.Int64 => DbType.Int64, ParameterType.Decimal => DbType.Decimal, ParameterType.Boolean => DbType.Boolean, ParameterType.Guid => DbType.Guid, ParameterType.DateTimeOffset => DbType.DateTimeOffset, _ => DbType.String };
        // A null parameter keeps its declared DbType, so the provider still knows the intended
        // type.
        if (p.IsNull) return (type, DBNull.Value);
        object value = p.Type switch
        {
            ParameterType.Int64 => long.Parse(p.Value, System.Globalization.CultureInfo.InvariantCulture),
            ParameterType.Decimal => decimal.Parse(p.Value, System.Globalization.CultureInfo.InvariantCulture),
            ParameterType.Boolean => bool.Parse(p.Value),
            ParameterType.Guid => Guid.Parse(p.Value),
            ParameterType.DateTimeOffset => DateTimeOffset.Parse(p.Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime(),
            _ => p.Value
        };
        return (type, value);
    }
}
