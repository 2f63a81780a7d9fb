/*
 * Binds configurable keyboard shortcuts to view-model commands, adds their gestures to button
 * tooltips, saves expander layout preferences, autosaves drafts on a timer and controls window
 * closing. The shortcut list is built from a settings file and rebuilt whenever the settings
 * dialog is confirmed. Key presses and tooltip decoration both read that list. The constructor
 * turns on the applyingPreferences flag before InitializeComponent, so expander state restored at
 * startup is not written back. Closing is always cancelled first and reissued only after any
 * unsaved work has been handled.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using E2ETester.Core;
using E2ETester.Infrastructure;
using WpfApplication = System.Windows.Application;

namespace E2ETester.Desktop;

public partial class MainWindow : Window
{
  /// <summary>
  /// A gesture whose Key is None counts as unbound: it is never matched and gets no tooltip suffix.
  /// </summary>
  private sealed record Shortcut(string Id, ShortcutKey Gesture, string Label, ICommand Command);

  private List<Shortcut> shortcuts = [];
  private string shortcutSettingsPath = ShortcutPreferences.DefaultPath;
  /// <summary>
  /// Holds each button's tooltip from before its first decoration, so that decorating again after a
  /// settings change starts from the original text and does not add a second gesture.
  /// </summary>
  private readonly Dictionary<Button, object?> originalShortcutHints = [];

  private void LoadShortcuts()
  {
    var values = ShortcutPreferences.Load(shortcutSettingsPath);
    var commands = new Dictionary<string, ICommand>
    {
      ["send"] = viewModel.Send,
      ["next"] = viewModel.Next,
      ["previous"] = viewModel.Previous,
      ["open"] = viewModel.Import,
      ["save"] = viewModel.SaveDraft,
      ["prepare"] = viewModel.PrepareCase,
      ["actions"] = viewModel.OpenGuidedActions,
      ["database"] = viewModel.OpenDatabase,
      ["report"] = viewModel.ViewReport,
      ["cancel"] = viewModel.Cancel,
      ["signin"] = viewModel.OpenSwagger,
      ["help"] = new ActionCommand(ShowShortcuts)
    };
    // Only Workspace-scope definitions are kept; a Workspace id missing from the commands map
    // makes the dictionary indexer throw KeyNotFoundException.
    shortcuts = [.. ShortcutPreferences.Definitions
      .Where(d => d.Scope == "Workspace")
      .Select(d => new Shortcut(d.Id, values[d.Id], d.Label, commands[d.Id]))];
  }

  private void InitializeShortcuts(string? settingsPath)
  {
    shortcutSettingsPath = settingsPath ?? ShortcutPreferences.DefaultPath;
    LoadShortcuts();
    PreviewKeyDown += (_, e) =>
    {
      // Alt combinations arrive as Key.System with the real key in SystemKey, so the key is
      // unwrapped before Alt+letter gestures are matched.
      var key = e.Key == Key.System ? e.SystemKey : e.Key;
      if (HandleShortcut(key, Keyboard.Modifiers, e.IsRepeat)) e.Handled = true;
    };
    // Hints are added on Loaded because the buttons exist in the visual tree only once templates
    // are applied.
    Loaded += (_, _) => AddShortcutHints(this);
  }

  /// <summary>
  /// Returns true whenever a gesture matches, even if nothing runs, so the key is consumed; for
  /// example a matching gesture pressed while its command is disabled returns true without
  /// executing.
  /// </summary>
  internal bool HandleShortcut(Key key, ModifierKeys modifiers, bool repeat = false)
  {
    // Modifiers must match exactly, so Ctrl+Shift plus a key does not trigger a Ctrl-only gesture
    // on the same key.
    var shortcut = shortcuts.FirstOrDefault(s => s.Gesture.Key != Key.None && s.Gesture.Key == key
      && s.Gesture.Modifiers == modifiers);
    if (shortcut is null) return false;
    // Auto-repeat presses are swallowed so that holding a key fires the command only once.
    if (repeat || !shortcut.Command.CanExecute(null)) return true;
    if (Keyboard.FocusedElement is DependencyObject focused)
    {
      // Walks up from the focused element, using the logical tree for non-visual elements, to find
      // an enclosing DataGrid with pending edits.
      for (DependencyObject? current = focused; current is not null;
        current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
      {
        if (current is not DataGrid grid) continue;
        // Commits the cell and then the row so the command sees the edited values; if either
        // commit fails, the shortcut is consumed without running.
        if (grid.CommitEdit(DataGridEditingUnit.Cell, true)
          && grid.CommitEdit(DataGridEditingUnit.Row, true)) break;
        return true;
      }
      // A TextBox Text binding updates on lost focus by default, so typed text is pushed to the
      // source before the command reads it.
      if (focused is TextBox text)
        text.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }
    // CanExecute is checked again because committing edits can change whether the command is
    // available.
    if (shortcut.Command.CanExecute(null)) shortcut.Command.Execute(null);
    return true;
  }

  private void AddShortcutHints(DependencyObject parent)
  {
    if (parent is Button button)
    {
      // Buttons are matched by command reference, so buttons sharing one command all get the same
      // hint.
      var shortcut = shortcuts.FirstOrDefault(s => s.Command == button.Command);
      if (shortcut is not null)
      {
        originalShortcutHints.TryAdd(button, button.ToolTip);
        // Uses the saved tooltip, or the label if there was none, then adds the gesture in
        // parentheses when it is bound; an unbound Send shortcut on a button without a tooltip
        // shows just its label.
        button.ToolTip = $"{originalShortcutHints[button] ?? shortcut.Label}{(shortcut.Gesture.Key == Key.None ? "" : " (" + shortcut.Gesture.Display + ")")}";
        // Exposes the gesture to UI Automation; it is cleared when unbound.
        AutomationProperties.SetAcceleratorKey(button, shortcut.Gesture.Key == Key.None ? "" : shortcut.Gesture.Display);
      }
    }
    for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
      AddShortcutHints(VisualTreeHelper.GetChild(parent, i));
  }

  private void ShowShortcuts()
  {
    // Anything other than a confirmed dialog leaves the current shortcuts and hints untouched.
    if (new ShortcutSettingsWindow(shortcutSettingsPath) { Owner = this }.ShowDialog() != true) return;
    LoadShortcuts();
    AddShortcutHints(this);
    viewModel.Message = "Keyboard shortcuts saved and applied.";
  }

  private void OpenShortcuts(object sender, RoutedEventArgs e) => ShowShortcuts();

  private readonly MainViewModel viewModel;
  private bool updatingToken;
  private bool closingAfterSave;
  private bool autosaving;
  private bool handlingClose;
  /// <summary>
  /// The draft timer autosaves every two seconds; the activity timer hides the banner ten seconds
  /// after the last message.
  /// </summary>
  private readonly DispatcherTimer draftTimer = new() { Interval = TimeSpan.FromSeconds(2) };
  private readonly DispatcherTimer activityTimer = new() { Interval = TimeSpan.FromSeconds(10) };
  private readonly string? uiPreferencesPath;
  private UiPreferences preferences = new(false, false, false, "");
  private bool applyingPreferences;

  public MainWindow(
    MainViewModel model,
    bool restoreDraft = true,
    bool recoverOnStartup = true,
    string? shortcutSettingsPath = null,
    string? uiPreferencesPath = null)
  {
    viewModel = model;
    // An explicit path wins; otherwise preferences are read and written only when draft restore is
    // on, and kept in memory otherwise.
    this.uiPreferencesPath = uiPreferencesPath ?? (restoreDraft ? UiPreferences.DefaultPath : null);
    preferences = this.uiPreferencesPath is null ? new(false, false, false, "") : UiPreferences.Load(this.uiPreferencesPath);
    model.LastReviewer = preferences.LastReviewer;
    // Stays true through InitializeComponent and the initial expander assignments, so
    // UiPreferenceChanged ignores those changes.
    applyingPreferences = true;
    InitializeComponent();
    DataContext = model;
    InitializeShortcuts(shortcutSettingsPath);
    model.PropertyChanged += ModelChanged;
    activityTimer.Tick += (_, _) => DismissActivity();
    SizeChanged += (_, _) => UpdateToolbarLayout();
    Loaded += (_, _) => UpdateToolbarLayout();
    if (model.SelectedCase?.Baseline.Kind == TestStepKind.SwaggerAuthentication)
      RequestTabs.SelectedIndex = 3;
    // The editor opens only if it was left open and the model allows authoring.
    EditPackage.IsExpanded = preferences.EditPackageExpanded && model.CanAuthor;
    AttemptHistory.IsExpanded = preferences.AttemptHistoryExpanded;
    InstructionsExpander.IsExpanded = (model.SelectedCase?.HasInstructions ?? false)
      && !preferences.InstructionsCollapsed;
    applyingPreferences = false;
    model.OpenDatabaseRequested += ShowDatabase;
    if (restoreDraft)
    {
      WindowState = WindowState.Maximized;
      Loaded += async (_, _) =>
      {
        // The draft is restored before the autosave timer starts, so an autosave cannot overwrite
        // it first.
        if (recoverOnStartup) await model.RestoreDraft.RunAsync();
        draftTimer.Start();
        await model.CheckForUpdatesOnStartupAsync(this);
      };
      draftTimer.Tick += async (_, _) =>
      {
        // The async tick returns at its first await, so the autosaving flag is what stops a second
        // save from overlapping a slow one.
        if (model.Busy || autosaving) return;
        autosaving = true;
        try
        {
          await model.SaveDraftAsync();
        }
        catch
        {
          // A failed autosave only sets a message; the timer keeps running and will retry.
          model.Message = "Draft could not be saved. Check disk space and use Save draft to retry.";
        }
        finally
        {
          autosaving = false;
        }
      };
    }
    Closing += async (_, e) =>
    {
      // closingAfterSave lets the reissued Close through, and windows without draft restore close
      // directly.
      if (closingAfterSave || !restoreDraft) return;
      // Cancel must be set before the first await, because the window reads it when the handler
      // returns; the real close is reissued later.
      e.Cancel = true;
      // Blocks re-entry while the prompt or save from an earlier close attempt is still pending.
      if (handlingClose) return;
      if (model.Busy || model.Database.Busy)
      {
        model.Message = "Cancel the operation and wait for it to finish before closing.";
        return;
      }
      handlingClose = true;
      draftTimer.Stop();
      try
      {
        while (autosaving) await Task.Delay(25);
        // With no unsaved work, exit goes straight to the Save path without a prompt.
        var choice = ExitChoice.Save;
        if (model.HasUnsavedWork)
        {
          var prompt = new UnsavedChangesWindow { Owner = this };
          prompt.ShowDialog();
          choice = prompt.Choice;
        }
        if (choice == ExitChoice.Cancel) return;
        IsEnabled = false;
        if (await model.PrepareToExitAsync(choice))
        {
          closingAfterSave = true;
          // Close is queued on the dispatcher so it runs after this handler has finished, and then
          // passes the closingAfterSave check.
          _ = Dispatcher.BeginInvoke(Close);
        }
      }
      catch
      {
        model.Message = "Could not save the draft. The app is still open; retry Save draft, or choose Exit without saving.";
      }
      finally
      {
        handlingClose = false;
        // If exit was cancelled, declined by PrepareToExitAsync or failed, the window is enabled
        // again and autosave resumes.
        if (!closingAfterSave)
        {
          IsEnabled = true;
          draftTimer.Start();
        }
      }
    };
    Closed += (_, _) =>
    {
      model.PropertyChanged -= ModelChanged;
      model.OpenDatabaseRequested -= ShowDatabase;
      // Handlers are detached before the model is disposed so that late notifications do not reach
      // a closed window.
      model.Dispose();
    };
  }

  /// <summary>Keeps workflow navigation and run controls from competing for one
  /// crowded row. The comfortable desktop layout is the single-row baseline;
  /// narrower windows use two calm rows rather than truncating case controls.</summary>
  private void UpdateToolbarLayout()
  {
    // Below 1300 units wide, the base URL panel and run actions move to a second row and the
    // toolbar actions span all three columns.
    var compact = ActualWidth < 1300;
    Grid.SetColumnSpan(ToolbarActions, compact ? 3 : 1);
    Grid.SetRow(BaseUrlPanel, compact ? 1 : 0);
    Grid.SetColumn(BaseUrlPanel, compact ? 0 : 1);
    Grid.SetColumnSpan(BaseUrlPanel, compact ? 2 : 1);
    BaseUrlPanel.Margin = compact ? new Thickness(0, 8, 12, 0) : new Thickness(20, 0, 20, 0);
    Grid.SetRow(ToolbarRunActions, compact ? 1 : 0);
    ToolbarRunActions.Margin = compact ? new Thickness(0, 8, 0, 0) : new Thickness(0);
  }

  /// <summary>Applies stored expander state without recording it as a deliberate
  /// operator action, avoiding write loops while the workspace is restored.</summary>
  private void SetExpanded(Expander expander, bool expanded)
  {
    // The finally block resets the flag even if a handler throws, so later operator toggles are
    // still recorded.
    applyingPreferences = true;
    try { expander.IsExpanded = expanded; }
    finally { applyingPreferences = false; }
  }

  private void UiPreferenceChanged(object sender, RoutedEventArgs e)
  {
    // Ignores expander changes made during restore or by SetExpanded, and records only the
    // expander the operator toggled, so a state forced on another one is not saved.
    if (applyingPreferences) return;
    // The with-expression copies the record and changes only the sender's field; Instructions is
    // stored as collapsed, so the default false means open whenever a case has instructions.
    preferences = preferences with
    {
      EditPackageExpanded = sender == EditPackage ? EditPackage.IsExpanded : preferences.EditPackageExpanded,
      InstructionsCollapsed = sender == InstructionsExpander ? !InstructionsExpander.IsExpanded : preferences.InstructionsCollapsed,
      AttemptHistoryExpanded = sender == AttemptHistory ? AttemptHistory.IsExpanded : preferences.AttemptHistoryExpanded
    };
    PersistPreferences();
  }

  private void PersistPreferences()
  {
    // Without a path, preferences live only in memory for this session.
    if (uiPreferencesPath is null) return;
    try { preferences.Save(uiPreferencesPath); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      // A read-only profile must not interrupt test execution; the in-memory
      // layout remains usable for this session.
    }
  }

  /// <summary>User-requested dismissal and automatic timeout both leave ordinary
  /// status text available, avoiding modal friction without hiding information.</summary>
  private void DismissActivity(object sender, RoutedEventArgs e) => DismissActivity();

  private void DismissActivity()
  {
    activityTimer.Stop();
    ActivityBanner.Visibility = Visibility.Collapsed;
  }

  /// <summary>Keeps asynchronous import/reload/report outcomes visible even when the
  /// operator has scrolled the evidence pane, while returning the space to normal
  /// validation, database, or navigation messages after a short acknowledgement.</summary>
  private void ShowActivity()
  {
    ActivityText.Text = viewModel.Message;
    // Blank messages hide the banner; each new message restarts the timer and gets the full ten
    // seconds.
    ActivityBanner.Visibility = string.IsNullOrWhiteSpace(viewModel.Message)
      ? Visibility.Collapsed : Visibility.Visible;
    // A polite live region lets screen readers announce the message without interrupting speech.
    AutomationProperties.SetLiveSetting(ActivityText, AutomationLiveSetting.Polite);
    activityTimer.Stop();
    if (ActivityBanner.Visibility == Visibility.Visible) activityTimer.Start();
  }

  private void ShowDatabase()
  {
    new DatabaseWindow(viewModel.Database) { Owner = this }.ShowDialog();
  }

  private void OpenToolsMenu(object sender, RoutedEventArgs e)
  {
    var button = (Button)sender;
    // A ContextMenu is not in the window's visual tree, so it does not inherit the DataContext and
    // is given the view model here.
    button.ContextMenu!.DataContext = viewModel;
    button.ContextMenu.PlacementTarget = button;
    button.ContextMenu.Placement = PlacementMode.Bottom;
    button.ContextMenu.IsOpen = true;
  }

  /// <summary>Case authoring menu can be visible while a run/report is active; do not
  /// let that disabled authoring menu repurpose Down Arrow as a selection shortcut.</summary>
  private void CaseListKeyDown(object sender, KeyEventArgs e) { if (!viewModel.CanEdit) e.Handled = true; }

  private void ModelChanged(object? sender, PropertyChangedEventArgs e)
  {
    if (e.PropertyName == nameof(MainViewModel.Message)) ShowActivity();
    // Collapsing through SetExpanded keeps the operator's saved preference for the editor when
    // authoring is turned off.
    if (e.PropertyName == nameof(MainViewModel.CanAuthor) && !viewModel.CanAuthor)
      SetExpanded(EditPackage, false);
    if (e.PropertyName == nameof(MainViewModel.LastReviewer))
    {
      preferences = preferences with { LastReviewer = viewModel.LastReviewer };
      PersistPreferences();
    }
    if (e.PropertyName == nameof(MainViewModel.SelectedCase))
    {
      // Each selected case gets its instructions open or closed according to the one saved
      // preference.
      SetExpanded(InstructionsExpander, (viewModel.SelectedCase?.HasInstructions ?? false)
        && !preferences.InstructionsCollapsed);
      // Deferred to Loaded priority so the list and the instructions have rendered the new case
      // before scrolling.
      Dispatcher.BeginInvoke(() =>
      {
        if (viewModel.SelectedCase is { } selected)
          CaseList.ScrollIntoView(selected);
        CaseInstructions.ScrollToHome();
      }, DispatcherPriority.Loaded);
    }
    if (e.PropertyName == nameof(MainViewModel.SelectedCase)
      && viewModel.SelectedCase?.Baseline.Kind == TestStepKind.SwaggerAuthentication)
      RequestTabs.SelectedIndex = 3;
    if (e.PropertyName != nameof(MainViewModel.SelectedIdentity)) return;
    // PasswordBox.Password cannot be bound, so it is set by hand, and the flag stops TokenChanged
    // from writing the same value back.
    updatingToken = true;
    TokenBox.Password = viewModel.SelectedIdentity?.Secret ?? "";
    updatingToken = false;
  }

  private void TokenChanged(object sender, RoutedEventArgs e)
  {
    // Only operator edits reach the selected identity's secret; with no identity selected, typing
    // is not stored.
    if (!updatingToken && viewModel.SelectedIdentity is { } identity)
      identity.Secret = ((PasswordBox)sender).Password;
  }
}
