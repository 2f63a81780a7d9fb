using E2ETester.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace E2ETester.Infrastructure;

/// <summary>
/// The editable, non-secret parts of a database connection. Written as a connection template it
/// holds no password; Build adds the password only to the connection string it returns.
/// </summary>
public sealed record DatabaseConnectionDetails
{
    public string Alias { get; set; } = "";
    public DatabaseProvider Provider { get; set; }
    public string Host { get; set; } = "";
    /// <summary>
    /// 0 keeps the provider's default port.
    /// </summary>
    public int Port { get; set; }
    public string Database { get; set; } = "";
    public string Username { get; set; } = "";
    public MySqlSslMode MySqlTlsMode { get; set; } = MySqlSslMode.Preferred;
    public bool WindowsAuthentication { get; set; }
    /// <summary>
    /// The database file, for SQLite.
    /// </summary>
    public string File { get; set; } = "";
    public bool ReadOnlyAccount { get; set; }

    /// <summary>
    /// Starts from the existing connection string when one is given, so options set there (pool
    /// sizes, timeouts, certificates) survive an edit of the fields shown here.
    /// </summary>
    public string Build(string? password, string? originalConnectionString)
    {
        var original = originalConnectionString ?? "";
        switch (Provider)
        {
            case DatabaseProvider.Sqlite:
                return new SqliteConnectionStringBuilder(original) { DataSource = File }.ToString();
            case DatabaseProvider.SqlServer:
                var sqlServer = new SqlConnectionStringBuilder(original) { DataSource = Port > 0 ? $"{Host},{Port}" : Host, InitialCatalog = Database, IntegratedSecurity = WindowsAuthentication };
                if (WindowsAuthentication) { sqlServer.Remove("User ID"); sqlServer.Remove("Password"); }
                else { sqlServer.UserID = Username; sqlServer.Password = password ?? ""; }
                return sqlServer.ToString();
            case DatabaseProvider.MySql:
                var mySql = new MySqlConnectionStringBuilder(original) { Server = Host, Database = Database, UserID = Username, Password = password ?? "", SslMode = MySqlTlsMode };
                if (Port > 0) mySql.Port = (uint)Port;
                return mySql.ToString();
            default:
                var postgres = new NpgsqlConnectionStringBuilder(original) { Host = Host, Database = Database, Username = Username, Password = password ?? "" };
                if (Port > 0) postgres.Port = Port;
                return postgres.ToString();
        }
    }

    /// <summary>
    /// Splits a profile's connection string into its fields and its password.
    /// </summary>
    public static (DatabaseConnectionDetails Database, string Password) Read(DatabaseConnectionProfile profile)
    {
        var details = new DatabaseConnectionDetails { Alias = profile.Alias, Provider = profile.Provider, ReadOnlyAccount = profile.ReadOnlyCredentialsConfirmed };
        switch (profile.Provider)
        {
            case DatabaseProvider.Sqlite:
                details.File = new SqliteConnectionStringBuilder(profile.ConnectionString).DataSource;
                return (details, "");
            case DatabaseProvider.SqlServer:
                var sqlServer = new SqlConnectionStringBuilder(profile.ConnectionString);
                var server = sqlServer.DataSource.Split(',');
                details.Host = server[0]; details.Port = server.Length > 1 && int.TryParse(server[1], out var port) ? port : 0;
                details.Database = sqlServer.InitialCatalog; details.Username = sqlServer.UserID; details.WindowsAuthentication = sqlServer.IntegratedSecurity;
                return (details, sqlServer.Password);
            case DatabaseProvider.MySql:
                var mySql = new MySqlConnectionStringBuilder(profile.ConnectionString);
                details.Host = mySql.Server; details.Port = (int)mySql.Port; details.Database = mySql.Database; details.Username = mySql.UserID; details.MySqlTlsMode = mySql.SslMode;
                return (details, mySql.Password);
            default:
                var postgres = new NpgsqlConnectionStringBuilder(profile.ConnectionString);
                details.Host = postgres.Host ?? ""; details.Port = postgres.Port; details.Database = postgres.Database ?? ""; details.Username = postgres.Username ?? "";
                return (details, postgres.Password ?? "");
        }
    }
}
