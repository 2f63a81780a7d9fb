/*
 * Builds an identity manager dialog entirely in code on top of a shared MainViewModel: a list
 * bound to the model's identities, a name box, a replacement picker and a row of action buttons.
 * Selecting an identity fills the name box, the replacement choices and the status text. Every
 * button runs its model call through one wrapper, which locks all inputs while the call is awaited
 * and shows any exception as status text. Rename, Clear token and Delete all call
 * ChangeIdentityAsync and differ only in which arguments they set. A shared busy flag stops the
 * window from closing while a call is running.
 */
global using System;
global using System.Collections.Generic;
global using System.Windows;
global using System.Windows.Controls;
global using System.Threading.Tasks;
global using System.Linq;

namespace E2ETester.Desktop;

public sealed class IdentityManagerWindow : Window
{
    public IdentityManagerWindow(MainViewModel model)
    {
        Title = "Manage identities";
        Width = 760; Height = 580; MinWidth = 600; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // This runs before the list is bound to model.Identities, so anything it adds to that
        // collection is present when the list first renders.
        model.IncludeReferencedIdentities();
        DockPanel root = new() { Margin = new Thickness(24) };

        TextBlock intro = new() {
            Text = "Add, rename or remove named identities. Changes update saved workspace credentials and remembered sessions for this server. " +
                "Browser cookies are kept, including after renaming; use Clear saved sign-in data in Swagger to remove them.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16)
        };
        intro.Text += " Edit authentication settings in the Auth tab. Use Save environment to keep new identities and tokens between sessions.";
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);

        StackPanel footer = new() { Margin = new Thickness(0, 16, 0, 0) };
        TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) };
        ListBox list = new() { ItemsSource = model.Identities, DisplayMemberPath = nameof(IdentityEditor.Alias) };
        TextBox name = new() { Margin = new Thickness(0, 5, 0, 10) };
        ComboBox replacement = new() { DisplayMemberPath = nameof(IdentityEditor.Alias), Margin = new Thickness(0, 5, 0, 10) };
        WrapPanel buttons = new();
        footer.Children.Add(new TextBlock { Text = "Identity name" });
        footer.Children.Add(name);
        footer.Children.Add(new TextBlock { Text = "Replace references with (when deleting an identity used by tests)" });
        footer.Children.Add(replacement);
        footer.Children.Add(buttons);
        footer.Children.Add(status);
        Button close = new() { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) => Close();
        footer.Children.Add(close);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        // The list is added last, so the DockPanel's default last-child fill gives it all the
        // space left between the intro and the footer.
        root.Children.Add(list);
        Content = root;

        // The Action wrapper sets this flag and the Closing handler reads it.
        bool busy = false;
        list.SelectionChanged += (_, _) => {
            // A cleared selection leaves the name, the replacement list and the status as they
            // were.
            if (list.SelectedItem is not IdentityEditor current) { return; }
            name.Text = current.Alias;
            // The current identity is left out, so a deleted identity can never be its own
            // replacement. Resetting SelectedIndex drops any choice made for a previously selected
            // identity.
            replacement.ItemsSource = model.Identities.Where(identity => !ReferenceEquals(identity, current)).ToList();
            replacement.SelectedIndex = -1;
            status.Text = current.IsConfigurable
                ? $"Used by {model.IdentityUses(current)} test(s). {current.SessionDescription}"
                : "'none' means no authentication and cannot be renamed or deleted.";
        };

        // Each button gets the same wrapper. The guard exceptions thrown below, such as a missing
        // selection or replacement, end up as status text. The finally block re-enables the inputs
        // even when the call fails.
        void Action(string label, Func<Task> action)
        {
            Button button = new() { Content = label };
            buttons.Children.Add(button);
            button.Click += async (_, _) => {
                busy = true; buttons.IsEnabled = list.IsEnabled = name.IsEnabled = replacement.IsEnabled = close.IsEnabled = false;
                try { await action(); }
                catch (Exception ex) { status.Text = ex.Message; }
                finally { busy = false; buttons.IsEnabled = list.IsEnabled = name.IsEnabled = replacement.IsEnabled = close.IsEnabled = true; }
            };
        }

        // Throwing here sends a missing selection through the wrapper's catch, so it appears as a
        // status message.
        IdentityEditor Selected() => list.SelectedItem as IdentityEditor ?? throw new InvalidOperationException("Choose an identity first.");
        // Setting the selection raises SelectionChanged, which fills the name box and the status
        // for the new identity.
        Action("Add", () => { list.SelectedItem = model.CreateIdentity(name.Text); return Task.CompletedTask; });
        Action("Rename", async () => {
            // The argument pattern is: new alias, no replacement, token kept.
            await model.ChangeIdentityAsync(Selected(), name.Text, null, false);
            status.Text = model.Message;
        });
        Action("Clear token", async () => {
            IdentityEditor identity = Selected();
            if (!identity.IsConfigurable) { throw new InvalidOperationException("The 'none' identity has no token to clear."); }
            if (MessageBox.Show(this, "Clear this identity's token and native login, including saved environments? Browser cookies stay available.", "Clear token",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) { return; }
            // No new name and no replacement, with the final flag set, means clear the token only.
            await model.ChangeIdentityAsync(identity, null, null, true);
            status.Text = model.Message;
        });
        Action("Delete", async () => {
            IdentityEditor identity = Selected();
            if (!identity.IsConfigurable) { throw new InvalidOperationException("The built-in 'none' identity cannot be deleted."); }
            // A replacement is required only when at least one test references the identity. An
            // unused identity is deleted with a null replacement.
            if (model.IdentityUses(identity) > 0 && replacement.SelectedItem == null) { throw new InvalidOperationException("Select a replacement before deleting an identity used by tests."); }
            if (MessageBox.Show(this, $"Delete '{identity.Alias}' and its saved credentials? {model.IdentityUses(identity)} test reference(s) will use your selected replacement. Historical attempts stay unchanged.", "Delete identity",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) { return; }
            await model.ChangeIdentityAsync(identity, null, replacement.SelectedItem as IdentityEditor, false);
            // Reselecting the model's current identity raises SelectionChanged, which refreshes
            // the fields; a null selection leaves them unchanged.
            list.SelectedItem = model.SelectedIdentity;
            status.Text = model.Message;
        });
        // This also blocks closing from the title bar, which the disabled Close button cannot
        // cover.
        Closing += (_, e) => { if (busy) { e.Cancel = true; } };
        // The initial selection is set after all handlers are attached, so the fields are filled
        // when the window opens.
        list.SelectedItem = model.SelectedIdentity;
    }
}
