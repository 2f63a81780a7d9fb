/*
 * WPF window over a view model that pages through saved run sessions 50 at a time and opens or
 * deletes the selected one. Every load refills Runs, selects the first row and updates Message. A
 * busy flag keeps all four commands disabled while a load runs. Deletion works only for finished
 * runs and only when the store is a SqliteRunStore, and it needs a Yes in a confirmation box.
 */
using System.Collections.ObjectModel;
using System.Windows;
using E2ETester.Application;
using E2ETester.Infrastructure;

namespace E2ETester.Desktop;

/// <summary>
/// WPF session browser and selective finished-session removal: 50-row pages, exact-id deletion only.
/// </summary>
public partial class RunHistoryWindow : Window {
    public RunHistoryWindow(RunHistoryViewModel model) { InitializeComponent(); DataContext = model; }
}

/// <summary>Bounded paging commands for sessions beyond the newest 50.</summary>
public sealed class RunHistoryViewModel : Observable {
    readonly IRunHistoryStore store;
    readonly AsyncCommand newer, older;
    readonly ActionCommand open;
    readonly AsyncCommand delete;
    int offset;
    bool busy, hasOlder;
    string message = "Loading saved sessions…";
    RunSummary selected;

    public ObservableCollection<RunSummary> Runs { get; } = new();
    public RunSummary Selected {
        get => selected;
        // Open and Delete depend on the selection, so their enabled state is re-evaluated here.
        set { Set(ref selected, value); open.Refresh(); delete?.Refresh(); }
    }
    public string Message { get => message; private set => Set(ref message, value); }
    public AsyncCommand Newer => newer;
    public AsyncCommand Older => older;
    public ActionCommand Open => open;
    public AsyncCommand Delete => delete;

    public RunHistoryViewModel(IRunHistoryStore store, Action<string> open) {
        this.store = store;
        // Newer is enabled only when offset is above zero, so its target offset never goes below
        // 0.
        newer = new(() => LoadAsync(offset - 50), ex => Message = ex.Message, () => !busy && offset > 0);
        older = new(() => LoadAsync(offset + 50), ex => Message = ex.Message, () => !busy && hasOlder);
        this.open = new(() => { if (Selected != null) open(Selected.Id); }, () => !busy && Selected != null);
        delete = new(async () => {
            // Any other store type makes Delete do nothing.
            if (Selected == null || store is not SqliteRunStore sqlite) return;
            if (MessageBox.Show(
                $"Permanently remove the finished run '{Selected.Title}' started {Selected.StartedAt:u}? Export or back up its evidence first.",
                "Remove finished run", MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            await sqlite.DeleteFinishedAsync(Selected.Id);
            // Reloads the same page so the removed run disappears from it.
            await LoadAsync(offset);
        }, ex => Message = ex.Message,
           () => !busy && Selected?.FinishedAt != null && store is SqliteRunStore);
    }

    public async Task LoadAsync(int pageOffset = 0) {
        busy = true; Refresh();
        try {
            // Asking for 51 rows reveals whether an older page exists. For example, at offset 50
            // with 51 rows back, hasOlder is true, 50 rows are shown and Message reads "Sessions
            // 51–100".
            var page = await store.ListAsync(pageOffset, 51);
            offset = pageOffset; hasOlder = page.Count > 50;
            Runs.Clear(); foreach (var item in page.Take(50)) Runs.Add(item);
            Selected = Runs.FirstOrDefault();
            Message = Runs.Count == 0 ? "No saved runs yet." : $"Sessions {offset + 1}–{offset + Runs.Count} · newest first";
        } finally { busy = false; Refresh(); }
    }
    void Refresh() { newer.Refresh(); older.Refresh(); open.Refresh(); delete.Refresh(); }
}
