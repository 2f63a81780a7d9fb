/*
 * Builds a code-only WPF window for running optional cleanup or permission actions against a
 * chosen saved test run. The constructor lays out a header (action and identity pickers, source
 * run, per-dependency attempt pickers), a JSON editor and a footer of buttons, then wires every
 * handler. Request actions are resolved against the current source run and the attempt IDs in
 * chosenAttempts, then sent through the view model after an OK/Cancel prompt. Preparation actions
 * are instead previewed in a PreparationWindow and applied as permission changes. While an action
 * runs, Busy locks the inputs and the active flag blocks closing the window.
 */
using System.Windows;
using System.Windows.Controls;
using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Desktop;

/// <summary>Guided Actions catalog: resolves saved values and runs cleanup or permission actions after confirmation.</summary>
public sealed class GuidedActionsWindow : Window
{
    /// <summary>
    /// Setting SelectedIndex to 0 here does not call Changed, because the SelectionChanged handler
    /// is attached later. The explicit Changed call at the end of the constructor does the first
    /// fill.
    /// </summary>
    public GuidedActionsWindow(MainViewModel model, IReadOnlyList<TestCase> actions)
    {
        this.model = model;
        Title = "Guided Actions";
        Width = 900; Height = 740;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(22) };
        header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "Guided Actions", FontSize = 24, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = "Optional cleanup and permission tools. These do not count as test cases. Every request is recorded in Saved runs; permission changes retain restoration data.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) });
        selection = new ComboBox { ItemsSource = actions, DisplayMemberPath = nameof(TestCase.Title), SelectedIndex = actions.Count > 0 ? 0 : -1 };
        header.Children.Add(selection);
        instructions = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 16, Margin = new Thickness(0, 10, 0, 10) };
        header.Children.Add(instructions);
        identity = new ComboBox { ItemsSource = model.Identities, DisplayMemberPath = nameof(IdentityEditor.Alias) };
        header.Children.Add(new TextBlock { Text = "Identity" });
        header.Children.Add(identity);
        // The starting source run comes from the view model, so a run chosen earlier can be used
        // again here.
        source = model.GuidedActionSource;
        sourceLabel = new TextBlock { TextWrapping = TextWrapping.Wrap };
        UpdateSource();
        header.Children.Add(sourceLabel);
        var choose = new Button { Content = "Choose saved source run…", HorizontalAlignment = HorizontalAlignment.Left };
        header.Children.Add(choose);
        attemptsPanel = new StackPanel();
        header.Children.Add(attemptsPanel);
        resetRequest = null;
        chosenAttempts = new Dictionary<string, string>(StringComparer.Ordinal);
        var find = new Button
        {
            Content = "Find saved resource",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        header.Children.Add(find);
        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        status = new TextBox { FontSize = 15, Padding = new Thickness(12), BorderThickness = new Thickness(2), IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        status.SetResourceReference(Control.BorderBrushProperty, "Link");
        footer.Children.Add(status);
        var buttons = new WrapPanel();
        footer.Children.Add(buttons);
        preview = new Button { Content = "Resolve saved values" };
        buttons.Children.Add(preview);
        execute = new Button { Content = "Review and run action…", Style = (Style)FindResource("Primary") };
        buttons.Children.Add(execute);
        restore = new Button { Content = "Restore original permissions / prepared changes" };
        buttons.Children.Add(restore);
        var cancel = new Button { Content = "Cancel waiting", Command = model.Cancel };
        buttons.Children.Add(cancel);
        editor = new TextBox { AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.Wrap, FontFamily = new System.Windows.Media.FontFamily("Consolas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 10, 0, 12) };
        root.Children.Add(editor);
        // Rewrites the editor from the selected action's unresolved request and discards manual
        // edits. Preparation actions are left alone. Each attempt picker calls this when its
        // choice changes.
        resetRequest = () =>
        {
            if (selection.SelectedItem is TestCase action && action.Preparation is null)
            {
                editor.Text = PackageJson.Write(action.Request);
            }
        };
        // Closing is refused while Busy(true) is in effect, so an in-flight request or permission
        // change cannot lose its window.
        Closing += (_, e) => { if (active) { e.Cancel = true; } };
        selection.SelectionChanged += (_, _) => Changed();
        choose.Click += async (_, _) =>
        {
            try
            {
                // A null result from the chooser keeps the previous source instead of clearing it.
                source = await model.ChooseActionSourceAsync(this) ?? source;
                UpdateSource();
                // The attempt pickers are rebuilt because the candidate attempts and default
                // bindings depend on the new source.
                ShowAttempts(selection.SelectedItem as TestCase);
                if (selection.SelectedItem is TestCase action && action.Preparation is null)
                {
                    editor.Text = PackageJson.Write(action.Request);
                }
            }
            catch (Exception exception) { status.Text = exception.Message; }
        };
        find.Click += async (_, _) =>
        {
            // Searching only applies to request actions. A preparation action, or no selection,
            // makes the button do nothing.
            if (selection.SelectedItem is not TestCase action || action.Preparation is not null)
            {
                return;
            }
            Busy(true);
            try
            {
                // A non-null result replaces the current source. Pickers and editor are then
                // rebuilt from it, but nothing is sent.
                var found = await model.FindGuidedActionSourceAsync(action.Request);
                if (found is null)
                {
                    status.Text = "No matching response was found in this workspace. Look up the resource ID and enter it manually, or open the workspace where it was created.";
                    return;
                }
                source = found;
                UpdateSource();
                ShowAttempts(action);
                editor.Text = PackageJson.Write(action.Request);
                status.Text = "Found saved resource values. Review the selected source run and resolved target before sending. Nothing has been sent.";
            }
            catch (Exception exception) { status.Text = exception.Message; }
            finally { Busy(false); }
        };
        preview.Click += (_, _) =>
        {
            // Resolves whatever is in the editor, so hand edits are kept and only the saved-value
            // bindings are filled. A parse or binding failure is shown as status with a hint to
            // enter the target by hand.
            try { editor.Text = PackageJson.Write(GuidedActionBindings.Resolve(PackageJson.Read<RequestDefinition>(editor.Text), source, chosenAttempts)); }
            catch (Exception exception) { status.Text = exception.Message + " Enter a verified target manually if the creation response is unavailable."; }
        };
        execute.Click += async (_, _) =>
        {
            if (selection.SelectedItem is not TestCase action || identity.SelectedItem is not IdentityEditor selectedIdentity)
            {
                return;
            }
            try
            {
                // A preparation action treats the editor text as a PreparationPlan. It is
                // resolved, then shown in a modal PreparationWindow, and only a true dialog result
                // goes on to apply the plan under the chosen identity alias.
                if (action.Preparation is not null)
                {
                    var readPlan = PackageJson.Read<PreparationPlan>(editor.Text);
                    var preview = new PreparationWindow(await model.ResolvePreparation(readPlan), true) { Owner = this };
                    if (preview.ShowDialog() != true)
                    {
                        return;
                    }
                    Busy(true);
                    await model.ApplyGuidedPermissionsAsync(action, preview.Plan, selectedIdentity.Alias);
                    status.Text = model.Message;
                    return;
                }
                // The chosen identity alias always overrides any IdentityRef in the editor. The
                // request is validated before the prompt, so a bad request fails before any
                // confirmation.
                var request = GuidedActionBindings.Resolve(PackageJson.Read<RequestDefinition>(editor.Text), source, chosenAttempts);
                request.IdentityRef = selectedIdentity.Alias;
                PackageJson.ValidateRequest(request, "Request");
                // Writing the resolved request back lets the user see exactly what the prompt
                // describes, and a later edit starts from the resolved values.
                editor.Text = PackageJson.Write(request);
                // The prompt shows the method, the full URL built from the base URL and the chosen
                // identity. Its default answer is Cancel, and any answer other than OK sends
                // nothing.
                if (MessageBox.Show(this, $"Run {action.Title}?\n\n{request.Method} {RequestUrls.Resolve(model.BaseUrl, request)}\nIdentity: {selectedIdentity.Alias}\n\nThis can change server data. The request is sent once and recorded separately.", "Run Guided Action", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK)
                {
                    return;
                }
                Busy(true);
                // The source run is passed along with the request, and the returned text becomes
                // the status.
                status.Text = await model.ExecuteGuidedRequestAsync(action, request, source);
            }
            catch (Exception exception) { status.Text = exception.Message; }
            finally { Busy(false); }
        };
        // Restore runs whatever action is selected, or none at all. This matches the "Restore
        // remains available" text in Changed.
        restore.Click += async (_, _) =>
        {
            Busy(true);
            try { await model.RestorePreparation.RunAsync(); status.Text = model.Message; }
            finally { Busy(false); }
        };
        Changed();
        Content = root;
    }

    /// <summary>
    /// Pairs an attempt ID, which is the picker's selected value, with the text the picker
    /// displays.
    /// </summary>
    private sealed record AttemptChoice(string Id, string Label);

    /// <summary>
    /// A null source tells the user to enter verified values manually. Otherwise the label shows
    /// the run's package title and its ID.
    /// </summary>
    void UpdateSource()
    {
        sourceLabel.Text = "Response values from: " + (source is null ? "none — enter verified values manually" : source.Package.Title + " · " + source.Id);
    }

    /// <summary>
    /// Clearing chosenAttempts first means choices from an earlier action or source never leak into
    /// the next resolve. Preparation actions get no pickers.
    /// </summary>
    void ShowAttempts(TestCase? action)
    {
        attemptsPanel.Children.Clear();
        chosenAttempts.Clear();
        if (action is null || action.Preparation is not null)
        {
            return;
        }
        // Defaults seeds chosenAttempts before the pickers are built, so each picker opens with
        // its default attempt already selected.
        foreach (var binding in GuidedActionBindings.Defaults(action.Request, source))
        {
            chosenAttempts[binding.Key] = binding.Value;
        }
        // Distinct keeps a case referenced by several bindings from getting duplicate pickers,
        // since each case ID is one key in chosenAttempts.
        foreach (var caseId in ValueBindings.Dependencies(action.Request).Distinct(StringComparer.Ordinal))
        {
            attemptsPanel.Children.Add(new TextBlock { Text = "Resource response from " + caseId + " (test verdict does not block cleanup)", TextWrapping = TextWrapping.Wrap });
            var choices = GuidedActionBindings.Candidates(source, caseId, action.Request)
                .Select(a => new AttemptChoice(a.Id, $"{a.StartedAt:yyyy-MM-dd HH:mm:ss} · HTTP {a.Response.StatusCode} · {a.Verdict} · {a.Id}"))
                .ToList();
            // When no candidate exists, an explanatory line is added, but an empty picker is still
            // shown.
            if (choices.Count == 0)
            {
                attemptsPanel.Children.Add(new TextBlock { Text = "No response here contains the required value. Use Find saved resource or enter the verified target manually.", TextWrapping = TextWrapping.Wrap });
            }
            // The initial SelectedValue is set before the handler is attached, so building the
            // picker neither changes chosenAttempts nor resets the editor.
            var picker = new ComboBox { ItemsSource = choices, DisplayMemberPath = nameof(AttemptChoice.Label), SelectedValuePath = nameof(AttemptChoice.Id), SelectedValue = chosenAttempts.GetValueOrDefault(caseId) };
            picker.SelectionChanged += (_, _) =>
            {
                // A null selected value leaves the earlier choice in chosenAttempts, but the
                // editor is still reset.
                if (picker.SelectedValue is string attemptId)
                {
                    chosenAttempts[caseId] = attemptId;
                }
                resetRequest?.Invoke();
            };
            attemptsPanel.Children.Add(picker);
        }
    }

    readonly MainViewModel model;
    readonly StackPanel header;
    readonly ComboBox selection;
    readonly TextBlock instructions;
    readonly TextBox editor;
    readonly Button preview;
    readonly Button execute;
    readonly Button restore;
    readonly ComboBox identity;
    readonly TextBox status;
    bool active = false;
    readonly TextBlock sourceLabel;
    /// <summary>
    /// The run whose saved responses fill bindings. It is null when none is chosen, and it changes
    /// through the chooser or the search.
    /// </summary>
    TestRun? source;
    readonly StackPanel attemptsPanel;
    /// <summary>
    /// Maps a dependency case ID to the chosen attempt ID, using ordinal comparison.
    /// </summary>
    readonly Dictionary<string, string> chosenAttempts;
    /// <summary>
    /// Assigned once in the constructor after the editor exists, so calls from ShowAttempts made
    /// before then see null.
    /// </summary>
    readonly Action? resetRequest;

    void Busy(bool value)
    {
        active = value;
        // Disabling the header locks the action, identity, source and attempt controls all at
        // once.
        header.IsEnabled = editor.IsEnabled = restore.IsEnabled = !value;
        // Resolve and run come back only as Changed allows them for the selected action.
        execute.IsEnabled = !value && selection.SelectedItem is TestCase;
        preview.IsEnabled = !value && selection.SelectedItem is TestCase { Preparation: null };
    }

    /// <summary>
    /// Runs on every action change. It rebuilds the pickers, shows the instructions and fills the
    /// editor with either the request or the preparation plan as JSON.
    /// </summary>
    void Changed()
    {
        var action = selection.SelectedItem as TestCase;
        if (action is null)
        {
            instructions.Text = "No Guided Actions are defined in this package. Restore remains available for pending preparation.";
            execute.IsEnabled = preview.IsEnabled = false;
            return;
        }
        ShowAttempts(action);
        instructions.Text = action.Instructions;
        // Selects the identity whose alias matches the action's IdentityRef. If none matches, it
        // falls back to the view model's selected identity, which may leave nothing selected.
        identity.SelectedItem = model.Identities.FirstOrDefault(i => i.Alias == action.Request.IdentityRef) ?? model.SelectedIdentity;
        editor.Text = action.Preparation is null ? PackageJson.Write(action.Request) : PackageJson.Write(action.Preparation);
        preview.IsEnabled = action.Preparation is null;
    }
}
