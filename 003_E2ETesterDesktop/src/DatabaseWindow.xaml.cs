/*
 * Code-behind for the query window. It binds to the view model and mirrors the selected
 * connection's string into a password box in both directions. It refuses to close while a query is
 * running and labels result columns with their real names.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
namespace E2ETester.Desktop;

public partial class DatabaseWindow : Window
{
    private readonly DatabaseViewModel model; private bool updating;
    public DatabaseWindow(DatabaseViewModel viewModel) { model = viewModel; InitializeComponent(); DataContext = model; SyncConnection(); model.PropertyChanged += OnChanged; Closing += (_, e) => { if (model.Busy) { e.Cancel = true; model.Message = "Cancel the query and wait for it to stop before closing."; } }; Closed += (_, _) => model.PropertyChanged -= OnChanged; }
    private void OnChanged(object? sender, PropertyChangedEventArgs e) { if (e.PropertyName == nameof(DatabaseViewModel.SelectedConnection)) SyncConnection(); }
    /// <summary>
    /// The updating flag stops the box's change handler from writing the value back while it is
    /// being synced.
    /// </summary>
    private void SyncConnection() { updating = true; ConnectionBox.Password = model.SelectedConnection?.ConnectionString ?? ""; updating = false; }
    private void ConnectionChanged(object sender, RoutedEventArgs e) { if (!updating && model.SelectedConnection != null) model.SelectedConnection.ConnectionString = ConnectionBox.Password; }
    /// <summary>
    /// Hides the index column and uses the caption, because the DataTable names are c0, c1 and so
    /// on.
    /// </summary>
    private void ResultColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e) { if (e.PropertyName == "__rowIndex") { e.Cancel = true; return; } var source = model.ResultView?.Table?.Columns[e.PropertyName]; if (source != null) e.Column.Header = source.Caption; }
}
