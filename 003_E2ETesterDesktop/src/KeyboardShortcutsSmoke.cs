/*
 * Runs a smoke check of keyboard shortcuts and throws InvalidOperationException on the first
 * expectation that fails. It first round-trips custom mappings through a temporary settings file
 * and drives a second MainWindow built on that file. It then checks that Validate rejects bad
 * mappings, that an unreadable file falls back to defaults, and saves a PNG of the settings
 * window. Finally, it drives the caller's window through navigation, held-key, pending-edit and
 * tooltip checks, and restores that window's selected case.
 */
global using System;
global using System.Windows;
global using System.Windows.Controls;
global using System.Windows.Media.Imaging;
global using System.Windows.Threading;
global using System.Windows.Data;
global using System.Windows.Input;
using System.IO;

namespace E2ETester.Desktop;

internal static class KeyboardShortcutsSmoke
{
    internal static async Task RunAsync(MainWindow window, MainViewModel model, string screenshot)
    {
        // A GUID-named directory keeps the settings file and the runtime workspace of each run
        // apart from other runs.
        string file = Path.Combine(Path.GetTempPath(), "e2e-shortcuts-" + Guid.NewGuid().ToString("N"), "shortcuts.json");
        var custom = ShortcutPreferences.Defaults();
        custom["next"] = new ShortcutKey(Key.E, ModifierKeys.Alt);
        // Key.None with no modifiers marks the cancel action as having no shortcut; the reload
        // check compares only its Key.
        custom["cancel"] = new ShortcutKey(Key.None, ModifierKeys.None);
        ShortcutPreferences.Save(file, custom);
        var reloaded = ShortcutPreferences.Load(file);
        if (reloaded["next"] != custom["next"] || reloaded["cancel"].Key != Key.None) { throw new InvalidOperationException("Custom shortcuts did not persist."); }

        // The throwaway model keeps its workspace beside the settings file and is disposed when
        // the block ends.
        using (MainViewModel runtimeModel = new(Path.Combine(Path.GetDirectoryName(file)!, "workspace"), null))
        {
            MainWindow runtime = new MainWindow(runtimeModel, restoreDraft: false, recoverOnStartup: true, shortcutSettingsPath: file) { Owner = window };
            runtime.Show();
            // The checks below index Cases[1], so the fresh workspace must provide at least two
            // cases.
            runtimeModel.SelectedCase = runtimeModel.Cases[0];
            // Alt+D is the Next shortcut on the caller's window, as checked below; here it must be
            // unhandled because Next was remapped to Alt+E.
            if (runtime.HandleShortcut(Key.D, ModifierKeys.Alt, false)) { throw new InvalidOperationException("Old mapping is still active."); }
            runtime.HandleShortcut(Key.E, ModifierKeys.Alt, false);
            if (!ReferenceEquals(runtimeModel.SelectedCase, runtimeModel.Cases[1]) || runtime.HandleShortcut(Key.X, ModifierKeys.Alt, false)) { throw new InvalidOperationException("Remapped or disabled action ignored."); }
            runtime.Close();
        }

        var duplicate = custom;
        duplicate["previous"] = duplicate["next"];
        // Validate returns null for an acceptable set, so a non-null result is the expected
        // rejection.
        if (ShortcutPreferences.Validate(duplicate) == null) { throw new InvalidOperationException("Duplicate shortcuts allowed."); }
        duplicate = ShortcutPreferences.Defaults();
        duplicate["send"] = new ShortcutKey(Key.C, ModifierKeys.Control);
        if (ShortcutPreferences.Validate(duplicate) == null) { throw new InvalidOperationException("Clipboard shortcut allowed."); }
        // Ctrl+Alt is the combination that AltGr produces, so a mapping that uses it must be
        // rejected.
        duplicate["send"] = new ShortcutKey(Key.S, ModifierKeys.Control | ModifierKeys.Alt);
        if (ShortcutPreferences.Validate(duplicate) == null) { throw new InvalidOperationException("AltGr shortcut allowed."); }
        // Text that does not parse as settings must make Load return the default mappings instead
        // of throwing.
        File.WriteAllText(file, "broken settings");
        if (ShortcutPreferences.Load(file)["send"] != ShortcutPreferences.Defaults()["send"]) { throw new InvalidOperationException("Broken preferences prevented fallback."); }

        ShortcutSettingsWindow preview = new(file) { Owner = window };
        preview.Show();
        // Layout must run after Show, or ActualWidth and ActualHeight are still zero and the
        // bitmap would be empty.
        preview.UpdateLayout();
        RenderTargetBitmap bmp = new((int)preview.ActualWidth, (int)preview.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(preview);
        BitmapEncoder enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using (var stream = File.Create(screenshot + ".shortcuts.png")) { enc.Save(stream); }
        preview.Close();

        // The caller's selection is restored at the end, so the host window is left as it was
        // found.
        CaseEditor? first = model.SelectedCase;
        model.SelectedCase = model.Cases[0];
        // Both calls must return false, so keys with no mapping pass through to normal editing.
        if (window.HandleShortcut(Key.Enter, ModifierKeys.None, false) || window.HandleShortcut(Key.S, ModifierKeys.Control | ModifierKeys.Shift, false)) { throw new InvalidOperationException("Shortcut swallowed ordinary editing or a different modifier combination."); }
        // Alt+A is Previous, and on the first case it must leave the selection unchanged.
        window.HandleShortcut(Key.A, ModifierKeys.Alt, false);
        if (!ReferenceEquals(model.SelectedCase, model.Cases[0])) { throw new InvalidOperationException("Disabled Previous changed case."); }
        // repeat marks a held key; navigation and Send must ignore it so holding a key cannot
        // step through cases or create attempts.
        window.HandleShortcut(Key.D, ModifierKeys.Alt, repeat: true);
        if (!ReferenceEquals(model.SelectedCase, model.Cases[0])) { throw new InvalidOperationException("Held shortcut repeated navigation."); }
        window.HandleShortcut(Key.D, ModifierKeys.Alt, false);
        if (!ReferenceEquals(model.SelectedCase, model.Cases[1])) { throw new InvalidOperationException("Next shortcut did not navigate."); }
        window.HandleShortcut(Key.A, ModifierKeys.Alt, false);
        if (!ReferenceEquals(model.SelectedCase, model.Cases[0])) { throw new InvalidOperationException("Previous shortcut did not navigate."); }

        int attemptCount = model.Attempts.Count;
        // A held Send must not create an attempt, so the attempt count has to stay the same.
        window.HandleShortcut(Key.S, ModifierKeys.Alt, repeat: true);
        if (model.Attempts.Count != attemptCount) { throw new InvalidOperationException("Held Send created an attempt."); }

        TextBox textBox = window.CaseInstructions;
        string storedInstructions = model.SelectedCase.Instructions;
        // With the Explicit trigger, typed text stays in the TextBox only, so the model keeps the
        // old instructions; the next check confirms this before the shortcut is tried.
        textBox.SetBinding(TextBox.TextProperty, new Binding("SelectedCase.Instructions") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit });
        window.InstructionsExpander.IsExpanded = true;
        window.Activate();
        textBox.Focus();
        System.Windows.Input.Keyboard.Focus(textBox);
        textBox.Text = "Unsaved keyboard edit";
        if (model.SelectedCase.Instructions != storedInstructions) { throw new InvalidOperationException("Test needs a pending binding."); }
        window.HandleShortcut(Key.D, ModifierKeys.Alt, false);
        // Cases[0] is read instead of SelectedCase because Alt+D has moved the selection. The edit
        // must have been pushed to the case it was typed into.
        if (model.Cases[0].Instructions != "Unsaved keyboard edit") { throw new InvalidOperationException("Shortcut lost the active edit."); }
        model.Cases[0].Instructions = storedInstructions;
        // The TextBox is rebound with PropertyChanged updates after the pending-edit check.
        textBox.SetBinding(TextBox.TextProperty, new Binding("SelectedCase.Instructions") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        // The Next button's tooltip must show its current shortcut.
        if (!(window.NextCaseButton.ToolTip ?? "").ToString()!.Contains("Alt+D")) { throw new InvalidOperationException("Shortcut hint missing."); }
        model.SelectedCase = first;
        // Waiting at ApplicationIdle lets queued dispatcher work from these checks finish before
        // the method returns.
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
    }
}
