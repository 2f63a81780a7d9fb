/*
 * Backs a query window: it holds the saved queries, the connection profiles, an editable copy of
 * the selected query and the result of the last run. Selecting a query clones it into Draft and
 * Parameters, picks the connection whose alias matches, and clears any result. Changing the
 * connection, or editing any of its properties, also clears the result so stale rows are dropped.
 * Run and Test go through ExecuteAsync, which sets Busy, owns a cancellation source for the run
 * and renders rows into a DataView. Every change to Busy re-evaluates every command. The host
 * supplies behavior through the delegate properties: saving connection defaults, using a fixture,
 * attaching evidence and restricting connection changes.
 */
namespace E2ETester.Desktop;
using E2ETester.Application;
using E2ETester.Core;
using E2ETester.Infrastructure;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;

public sealed class DatabaseViewModel : Observable
{
    /// <summary>
    /// The saved item in Queries; Draft holds a clone, so edits only reach Queries through
    /// SaveQuery.
    /// </summary>
    private QueryDefinition? selectedQuery;
    private ConnectionEditor? selectedConnection;
    private System.Data.DataView? resultView;
    private DataRowView? selectedRow;
    /// <summary>
    /// Result of the last non-probe run; ClearResult resets it, and Attach and SelectFixture read
    /// it.
    /// </summary>
    private QueryEvidence? evidence;
    /// <summary>
    /// Non-null only while ExecuteAsync runs; Cancel signals it.
    /// </summary>
    private CancellationTokenSource? cancellation;
    private bool busy;
    private readonly DatabaseQueries service = new(new DatabaseExecutor());
    private QueryDefinition draft = new();
    private bool canSaveQueries = true;
    private string message = "Choose a connection and query. SQL dialects are provider-specific; use @name parameters.";
    /// <summary>
    /// The bool is true when a connection is removed and false when one is added or replaced.
    /// </summary>
    public Action<ConnectionEditor,bool>? SaveConnectionDefaults { get; set; }
    public Action<FixtureSelection>? UseFixture { get; set; }
    public Func<QueryEvidence, Task>? AttachEvidence { get; set; }
    public ObservableCollection<QueryDefinition> Queries { get; } = [];
    public ObservableCollection<ConnectionEditor> Connections { get; } = [];
    public ObservableCollection<QueryParameter> Parameters { get; } = [];
    public string Message { get => message; set => Set(ref message, value); }
    /// <summary>
    /// Most command predicates read Busy, so every change re-evaluates them all.
    /// </summary>
    public bool Busy { get => busy; private set { Set(ref busy, value); Changed(nameof(CanEdit)); Refresh(); } }
    public bool CanEdit => !Busy;
    public bool CanSaveQueries { get => canSaveQueries; set { Set(ref canSaveQueries, value); Refresh(); } }
    public QueryDefinition Draft { get => draft; private set => Set(ref draft, value); }
    public QueryDefinition? SelectedQuery
    {
        get => selectedQuery;
        set
        {
            Set(ref selectedQuery, value);
            // A null selection, as NewQuery sets, yields a blank draft.
            Draft = PackageJson.Clone(value ?? new QueryDefinition());
            Parameters.Clear();
            // The window edits this separate collection; CurrentQuery folds it back into a query.
            foreach (var p in Draft.Parameters) Parameters.Add(p);
            // Becomes null when no alias matches exactly, which disables Run and Test.
            SelectedConnection = Connections.FirstOrDefault(c => c.Alias == Draft.ConnectionRef);
            ClearResult();
        }
    }
    public ConnectionEditor? SelectedConnection
    {
        get => selectedConnection;
        set
        {
            // Unsubscribing the old connection first keeps a deselected profile from clearing
            // results and avoids duplicate handlers.
            if (selectedConnection is not null) selectedConnection.PropertyChanged -= ConnectionEdited;
            Set(ref selectedConnection, value);
            if (selectedConnection is not null) selectedConnection.PropertyChanged += ConnectionEdited;
            ClearResult();
        }
    }
    private void ConnectionEdited(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => ClearResult();
    public System.Data.DataView? ResultView { get => resultView; private set => Set(ref resultView, value); }
    public DataRowView? SelectedRow { get => selectedRow; set { Set(ref selectedRow, value); Refresh(); } }
    public QueryEvidence? LastEvidence => evidence;
    public AsyncCommand RunQuery { get; }
    public AsyncCommand TestConnection { get; }
    public AsyncCommand Attach { get; }
    public ActionCommand Cancel { get; }
    public ActionCommand SelectFixture { get; }
    public ActionCommand NewQuery { get; }
    public ActionCommand SaveQuery { get; }
    public ActionCommand AddParameter { get; }
    public ActionCommand AddConnection { get; }
    public ActionCommand EditConnection { get; }
    public ActionCommand DeleteConnection { get; }
    public Func<ConnectionEditor, string?>? ConnectionChangeRestriction { get; set; }
    /// <summary>
    /// A missing restriction callback yields null through ?., which counts as allowed.
    /// </summary>
    public bool CanEditSelectedConnection =>
        !Busy && SelectedConnection != null && ConnectionChangeRestriction?.Invoke(SelectedConnection) == null;
    public string ConnectionRestriction => SelectedConnection == null
        ? "" : ConnectionChangeRestriction?.Invoke(SelectedConnection) ?? "";
    public void RefreshConnectionActions()
    {
        Changed(nameof(CanEditSelectedConnection));
        Changed(nameof(ConnectionRestriction));
        EditConnection?.Refresh();
        DeleteConnection?.Refresh();
        BrowseSqlite?.Refresh();
    }
    /// <summary>
    /// Parents dialogs to the open DatabaseWindow bound to this instance; null if none is open.
    /// </summary>
    private Window? ConnectionOwner() =>
        System.Windows.Application.Current.Windows.OfType<DatabaseWindow>().FirstOrDefault(w => w.DataContext == this);
    /// <summary>
    /// Returns error text when another profile has the same alias ignoring case, e.g. "Prod"
    /// against "prod". Reference comparison with original lets an edited profile keep its own name.
    /// </summary>
    private string? ValidateConnection(ConnectionEditor candidate, ConnectionEditor? original = null) =>
        Connections.Any(c => !ReferenceEquals(c, original) && c.Alias.Equals(candidate.Alias, StringComparison.OrdinalIgnoreCase))
            ? "A connection with this name already exists. Choose another name." : null;
    /// <summary>
    /// Checks idle and unrestricted state, then alias uniqueness, then stores defaults before
    /// swapping by index so the list position is kept. Selecting the replacement moves the event
    /// subscription and clears the result.
    /// </summary>
    internal void ReplaceConnection(ConnectionEditor original, ConnectionEditor replacement)
    {
        if (Busy || ConnectionChangeRestriction?.Invoke(original) is not null)
            throw new InvalidOperationException("Restore active changes and finish running operations before editing this connection.");
        if (ValidateConnection(replacement, original) is { } error) throw new InvalidOperationException(error);
        SaveConnectionDefaults?.Invoke(replacement, false);
        Connections[Connections.IndexOf(original)] = replacement;
        SelectedConnection = replacement;
    }
    internal void RemoveConnection(ConnectionEditor connection)
    {
        if (Busy || ConnectionChangeRestriction?.Invoke(connection) is not null)
            throw new InvalidOperationException("Restore active changes and finish running operations before deleting this connection.");
        // Passing true removes the remembered settings; the selection then falls to the first
        // remaining profile, or null.
        SaveConnectionDefaults?.Invoke(connection, true);
        Connections.Remove(connection);
        SelectedConnection = Connections.FirstOrDefault();
    }
    public ActionCommand BrowseSqlite { get; }
    /// <summary>
    /// The setter splits on commas, trims and drops empty entries, e.g. " a, ,b " becomes [a, b]
    /// and reads back as "a, b". It writes Draft directly.
    /// </summary>
    public string SensitiveColumnNames { get => string.Join(", ", Draft.SensitiveColumns); set { Draft.SensitiveColumns = value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList(); Changed(nameof(SensitiveColumnNames)); } }
    public DatabaseViewModel()
    {
        RunQuery = new(() => ExecuteAsync(false), ex => Message = ex.Message, () => !Busy && SelectedConnection != null);
        TestConnection = new(() => ExecuteAsync(true), ex => Message = ex.Message, () => !Busy && SelectedConnection != null);
        Attach = new(async () => { if (evidence is not null && AttachEvidence is not null) { await AttachEvidence(evidence); Message = "Evidence attached to the selected attempt. Exploration does not satisfy required checks."; } }, ex => Message = ex.Message, () => !Busy && evidence is not null && AttachEvidence is not null);
        // Enabled only while a run is active.
        Cancel = new(() => cancellation?.Cancel(), () => Busy);
        SelectFixture = new(() => {
            try
            {
                if (evidence == null || SelectedRow == null) return;
                // Compares the current draft, including its parameters, with the query that
                // produced the evidence, so a fixture is never taken from rows the edited query
                // did not produce.
                if (DatabaseQueries.Fingerprint(CurrentQuery()) != DatabaseQueries.Fingerprint(evidence.Query))
                    throw new InvalidOperationException("Query changed after execution. Run it again before selecting a fixture.");
                // The hidden __rowIndex maps the grid row back to its position in the evidence
                // rows.
                UseFixture?.Invoke(DatabaseQueries.SelectFixture(evidence, (int)SelectedRow["__rowIndex"]));
                Message = "Fixture selected for the current case. Close Query Studio to review the resolved request.";
            }
            catch (Exception ex) { Message = ex.Message; }
        }, () => !Busy && SelectedRow is not null && evidence is not null && UseFixture is not null);
        NewQuery = new(() => SelectedQuery = null, () => !Busy);
        SaveQuery = new(() => {
            // Replaces by Id in place or appends. Reselecting re-clones the query into Draft and
            // clears the result.
            try { var query = CurrentQuery(); DatabaseQueries.Validate(query); var existing = Queries.FirstOrDefault(q => q.Id == query.Id); if (existing is not null) Queries[Queries.IndexOf(existing)] = query; else Queries.Add(query); SelectedQuery = query; Message = "Query saved in this package. Export the package to preserve it."; }
            catch (Exception ex) { Message = ex.Message; }
        }, () => !Busy && CanSaveQueries);
        // Named from the current count, e.g. with two parameters the new one is p3.
        AddParameter = new(() => Parameters.Add(new QueryParameter { Name = "p" + (Parameters.Count + 1) }), () => !Busy);
        AddConnection = new(() => {
            var alias = Draft.ConnectionRef;
            // Starts from the draft's connection reference. If that alias is taken, ignoring case,
            // it tries connection-1, connection-2 and so on, e.g. with "db" and "connection-1"
            // taken it picks "connection-2".
            for (var counter = 1; Connections.Any(c => c.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase)); counter++) alias = "connection-" + counter;
            var dialog = new ConnectionSetupWindow(alias, Draft.Provider) { Owner = ConnectionOwner(), ValidateConnection = candidate => ValidateConnection(candidate) };
            if (dialog.ShowDialog() == true && dialog.Connection is { } connection) { SaveConnectionDefaults?.Invoke(connection, false); Connections.Add(connection); SelectedConnection = connection; Message = "Connection ready. The connection is ready; credentials are encrypted locally when Remember is selected."; }
        }, () => !Busy);
        EditConnection = new(() => {
            // Re-checks the guard because state may have changed since the button was enabled.
            if (!CanEditSelectedConnection || SelectedConnection is not { } connection) return;
            try
            {
                var dialog = new ConnectionSetupWindow(connection) { Owner = ConnectionOwner(), ValidateConnection = candidate => ValidateConnection(candidate, connection) };
                if (dialog.ShowDialog() != true || dialog.Connection is not { } replacement) return;
                ReplaceConnection(connection, replacement);
                Message = "Connection updated. Local encrypted storage follows the Remember setting.";
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException)
            {
                Message = "Could not edit the connection. Check its advanced connection string and try again.";
            }
        }, () => CanEditSelectedConnection);
        DeleteConnection = new(() => {
            if (!CanEditSelectedConnection || SelectedConnection is not { } connection) return;
            // No is the default button, so only an explicit Yes deletes.
            if (MessageBox.Show(ConnectionOwner(),
                "Delete connection '" + connection.Alias + "'?\n\n" +
                "This removes the local profile, not the database. Saved queries keep their connection references. " +
                "Its remembered server settings are also removed.", "Delete database connection",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            RemoveConnection(connection);
            Message = "Connection and remembered server settings deleted. Queries using it need a replacement connection.";
        }, () => CanEditSelectedConnection);
        // Writes a read-only SQLite connection string for the chosen file. The profile's change
        // event clears the result, and raising SelectedConnection makes the window resync its box.
        // The ! relies on CanEditSelectedConnection having already ruled out null.
        BrowseSqlite = new(() => { var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "SQLite database|*.db;*.sqlite;*.sqlite3|All files|*.*" }; if (dialog.ShowDialog() == true && SelectedConnection is not null) { SelectedConnection.ConnectionString = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = dialog.FileName, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly }.ToString(); Changed(nameof(SelectedConnection)); Message = "SQLite file selected. It will be opened read-only."; } }, () => CanEditSelectedConnection && SelectedConnection!.Provider == DatabaseProvider.Sqlite);
    }
    private void Refresh() { RefreshConnectionActions(); foreach (var c in new[] { RunQuery, TestConnection, Attach }) c?.Refresh(); foreach (var c in new[] { Cancel, SelectFixture, NewQuery, SaveQuery, AddParameter, AddConnection, BrowseSqlite }) c?.Refresh(); }
    /// <summary>
    /// Clones each query so the window never edits the caller's objects. Selecting the first query
    /// loads the draft.
    /// </summary>
    public void LoadQueries(IEnumerable<QueryDefinition> queries)
    {
        Queries.Clear();
        foreach (var query in queries) Queries.Add(PackageJson.Clone(query));
        SelectedQuery = Queries.FirstOrDefault();
    }

    public void SelectQuery(string id)
    {
        var query = Queries.FirstOrDefault(q => q.Id == id);
        if (query is not null) SelectedQuery = query;
        // Runs even when no query has that id.
        Refresh();
    }
    /// <summary>
    /// A record copy whose parameters are cloned, so the result shares no parameter objects with
    /// the editable list.
    /// </summary>
    public QueryDefinition CurrentQuery() => Draft with { Parameters = PackageJson.Clone(Parameters.ToList()) };
    public void RestoreQueryDraft(QueryDefinition query)
    {
        // Must run before Draft is overwritten, because the SelectedQuery setter replaces Draft.
        // An unsaved query leaves the selection null while its draft is still restored.
        SelectedQuery = Queries.FirstOrDefault(q => q.Id == query.Id);
        Draft = PackageJson.Clone(query);
        Parameters.Clear();
        foreach (var parameter in Draft.Parameters) Parameters.Add(parameter);
        SelectedConnection = Connections.FirstOrDefault(c => c.Alias == Draft.ConnectionRef);
        ClearResult();
    }
    /// <summary>
    /// Raises SensitiveColumnNames because Draft may have been replaced.
    /// </summary>
    private void ClearResult() { evidence = null; ResultView = null; SelectedRow = null; Changed(nameof(SensitiveColumnNames)); Refresh(); }
    private async Task ExecuteAsync(bool connectionOnly)
    {
        if (SelectedConnection == null) return;
        var query = connectionOnly ? new QueryDefinition { ConnectionRef = SelectedConnection.Alias, Provider = SelectedConnection.Provider, Sql = "SELECT 1 AS connection_test", RowLimit = 1 } : CurrentQuery();
        // Busy is set before the result is cleared, so the refresh sees both. The finally block
        // disposes the source and clears Busy even on cancellation or an exception; AsyncCommand's
        // handler then shows the exception text.
        Busy = true; cancellation = new(); ClearResult();
        try
        {
            // A probe only sets Message and never produces evidence.
            if (connectionOnly) { var probe = await new DatabaseExecutor().TestConnectionAsync(SelectedConnection.Profile, cancellation.Token); Message = probe.Error ?? "Connected. Ready to run queries."; return; }
            var result = await service.ExecuteAsync(query, SelectedConnection.Profile, cancellation.Token);
            // E.g. "3 rows · 12 ms", with a note when the result is capped or incomplete.
            evidence = result; Render(result.Result); Message = result.Result.Error ?? $"{result.Result.Rows.Count} rows · {result.Result.DurationMs} ms{(result.Result.Truncated ? " · incomplete/capped result" : "")}. Select a row to use as a fixture or attach this result as evidence.";
        }
        finally { cancellation.Dispose(); cancellation = null; Busy = false; }
    }
    /// <summary>
    /// Columns are named c0, c1 and so on, with the real names kept as captions, so duplicate
    /// result names can't collide. JSON null becomes the text "NULL"; e.g. columns id and name with
    /// row {1, null} give [0, text of 1, "NULL"].
    /// </summary>
    private void Render(QueryResult result)
    {
        var table = new System.Data.DataTable();
        table.Columns.Add("__rowIndex", typeof(int));
        for (var i = 0; i < result.Columns.Count; i++) table.Columns.Add("c" + i).Caption = result.Columns[i].Name;
        for (var index = 0; index < result.Rows.Count; index++) table.Rows.Add(new object[] { index }.Concat(
            result.Columns.Select(c => result.Rows[index][c.Name].ValueKind == System.Text.Json.JsonValueKind.Null ? "NULL" : ValueBindings.Text(result.Rows[index][c.Name]))).ToArray());
        ResultView = table.DefaultView;
    }
    /// <summary>
    /// Every value of each enum, exposed for binding.
    /// </summary>
    public static DatabaseProvider[] Providers { get; } = Enum.GetValues<DatabaseProvider>();
    public static ParameterType[] ParameterTypes { get; } = Enum.GetValues<ParameterType>();
    public static DatabaseCheckKind[] CheckKinds { get; } = Enum.GetValues<DatabaseCheckKind>();
}
