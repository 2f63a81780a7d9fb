namespace E2ETester.Desktop;

/// <summary>Observable non-secret database connection metadata.</summary>
public sealed class ConnectionEditor : Observable
{
    private string alias = "local-db";
    private Core.DatabaseProvider provider;
    private string connectionString = "";
    private bool confirmed;
    /// <summary>Stored by DPAPI only after explicit confirmation.</summary>
    public bool RememberLocally { get; set; }

    /// <summary>Case and environment identifier.</summary>
    public string Alias { get => alias; set => Set(ref alias, value); }
    /// <summary>SQL Server, PostgreSQL, MySQL/MariaDB, or SQLite.</summary>
    public Core.DatabaseProvider Provider
    { get => provider; set => Set(ref provider, value); }
    /// <summary>Protected at runtime; plaintext never appears in a package.</summary>
    public string ConnectionString { get => connectionString; set => Set(ref connectionString, value); }
    /// <summary>Required before any cleanup, insert, or update can run.</summary>
    public bool ReadOnlyCredentialsConfirmed { get => confirmed; set => Set(ref confirmed, value); }
    /// <summary>Non-secret package/session alias and provider.</summary>
    public Core.DatabaseConnectionProfile Profile =>
        new(Alias, Provider, ConnectionString, ReadOnlyCredentialsConfirmed);
    /// <summary>
    /// Lists show the alias, the identifier shared by cases and environments.
    /// </summary>
    public override string ToString() => Alias;
}
