/*
 * Defines a fixed set of shortcut actions with default key combinations. It loads user overrides
 * from a JSON file, checks them against reserved and conflicting combinations, and saves them by
 * writing a temporary file and moving it over the target. A WPF window builds one row per
 * definition and records key presses into a working copy of the map. It validates each candidate
 * before accepting it and writes the map through Save only when the user confirms. Load falls back
 * to all defaults whenever the file cannot be read or the merged map fails validation.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;

namespace E2ETester.Desktop;
/// <summary>
/// Scope limits duplicate detection, so one combination may serve two scopes, as Alt+S does for
/// "send" in Workspace and "swagger-use" in Swagger sign-in.
/// </summary>
sealed record ShortcutDefinition(string Id, string Label, string Scope, Key Key, ModifierKeys Modifiers);
static class ShortcutPreferences
{
    internal static string DefaultPath => Path.Combine(RememberedSessions.Root, "Settings", "shortcuts.json");
    /// <summary>
    /// Id is the key used in the stored JSON and in every shortcut dictionary, and this order sets
    /// the row order in the settings window.
    /// </summary>
    internal static readonly ShortcutDefinition[] Definitions =
    [
        new("send","Send / complete sign-in step","Workspace",Key.S,ModifierKeys.Alt),
        new("next","Next case","Workspace",Key.D,ModifierKeys.Alt),
        new("previous","Previous case","Workspace",Key.A,ModifierKeys.Alt),
        new("prepare","Prepare case","Workspace",Key.W,ModifierKeys.Alt),
        new("actions","Guided Actions","Workspace",Key.G,ModifierKeys.Alt),
        new("database","Query Studio","Workspace",Key.Q,ModifierKeys.Alt),
        new("report","View report","Workspace",Key.R,ModifierKeys.Alt),
        new("cancel","Cancel current request","Workspace",Key.X,ModifierKeys.Alt),
        new("signin","Sign in with Swagger","Workspace",Key.B,ModifierKeys.Alt),
        new("save","Save local draft","Workspace",Key.S,ModifierKeys.Control),
        new("open","Open package","Workspace",Key.O,ModifierKeys.Control),
        new("help","Keyboard shortcuts","Workspace",Key.F1,ModifierKeys.None),
        new("swagger-use","Read and use token","Swagger sign-in",Key.S,ModifierKeys.Alt),
        ];
    /// <summary>
    /// Builds a new dictionary on each call, so callers can change it without touching any other
    /// copy.
    /// </summary>
    internal static Dictionary<string,ShortcutKey> Defaults() =>
        Definitions.ToDictionary(d=>d.Id,d=>new ShortcutKey(d.Key,d.Modifiers));
    internal static Dictionary<string,ShortcutKey> Load(string path) {
        var values=Defaults();
        // I/O, access, malformed JSON and argument errors yield defaults, while other exceptions
        // propagate to the caller.
        try {
            if (!File.Exists(path)) return values;
            var stored=JsonSerializer.Deserialize<Dictionary<string,ShortcutKey>>(File.ReadAllText(path));
            // Only known ids are copied, so unknown stored entries are ignored, and missing or
            // null entries keep their default.
            foreach (var definition in Definitions)
                if (stored?.TryGetValue(definition.Id,out var shortcut)==true && shortcut is not null) values[definition.Id]=shortcut;
            // One invalid override discards the whole file rather than just that entry.
            return Validate(values) is null ? values : Defaults();
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { return Defaults(); }
    }
    /// <summary>
    /// Returns null when the map is acceptable, otherwise the message for the first rule broken,
    /// checked definition by definition.
    /// </summary>
    internal static string? Validate(IReadOnlyDictionary<string,ShortcutKey> values) {
        foreach (var definition in Definitions) {
            if (!values.TryGetValue(definition.Id,out var shortcut)) return "A shortcut is missing.";
            // Key.None marks a disabled shortcut, which skips every per-key rule and is left out
            // of the duplicate search.
            if (shortcut.Key!=Key.None) {
                // Rejects values outside the Key enum (possible in hand-edited JSON), IME and
                // system placeholder keys, bare modifier keys and the Windows keys.
                var invalid=!Enum.IsDefined(typeof(Key),shortcut.Key) || shortcut.Key is Key.ImeProcessed or Key.System or Key.DeadCharProcessed
                    || shortcut.Key is >= Key.LeftShift and <= Key.RightAlt || shortcut.Key is Key.LWin or Key.RWin;
                // Only Alt, Control and Shift flags may appear, and Alt together with Control is
                // refused.
                invalid=invalid || (shortcut.Modifiers & ~(ModifierKeys.Alt|ModifierKeys.Control|ModifierKeys.Shift))!=ModifierKeys.None
                    || (shortcut.Modifiers.HasFlag(ModifierKeys.Alt) && shortcut.Modifiers.HasFlag(ModifierKeys.Control));
                if (invalid) return "Use Ctrl or Alt (not both), optionally with Shift. Windows and AltGr combinations are reserved.";
                // With no modifier or Shift alone only F1 through F12 are accepted, so F1 passes
                // but Shift+A fails.
                if (shortcut.Modifiers==ModifierKeys.None || shortcut.Modifiers==ModifierKeys.Shift)
                    if (shortcut.Key is < Key.F1 or > Key.F12) return "Use Ctrl or Alt with a key, or a function key, to preserve normal typing.";
                // Tab and Escape are refused with any modifiers, and so is F4 whenever Alt is
                // held. Ctrl+A, C, V, X, Y and Z are refused only when Control is the sole
                // modifier, so Ctrl+Shift+C still passes.
                if (shortcut.Key is Key.Tab or Key.Escape || shortcut.Key==Key.F4 && shortcut.Modifiers.HasFlag(ModifierKeys.Alt))
                    invalid=true;
                else invalid=shortcut.Modifiers==ModifierKeys.Control && shortcut.Key is Key.A or Key.C or Key.V or Key.X or Key.Y or Key.Z;
                // F10 and F12 are refused whatever modifiers accompany them.
                if (!invalid) switch (shortcut.Key) { case Key.F10 or Key.F12: invalid=true; break; }
                if (invalid) return "That combination is reserved for editing, navigation or system controls.";
                // Building a KeyGesture is the last check, and it catches combinations WPF cannot
                // represent as a gesture.
                try { _=new KeyGesture(shortcut.Key,shortcut.Modifiers); }
                catch (NotSupportedException) { return "This key combination is not supported."; }
            }
        }
        // Every id is known to exist here because the loop above returned on any missing one.
        // Enabled definitions are grouped by scope and assigned shortcut, and the first group with
        // two or more members is reported.
        var duplicate=Definitions.Where(d=>values[d.Id].Key!=Key.None).GroupBy(d=>(d.Scope,values[d.Id])).FirstOrDefault(g=>g.Count()>1);
        return duplicate is null ? null : $"Choose different shortcuts for {string.Join(" and ",duplicate.Select(d=>d.Label))}.";
    }
    internal static void Save(string path, Dictionary<string,ShortcutKey> values) {
        var problem=Validate(values); if (problem is not null) throw new InvalidDataException(problem);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random temporary name sits beside the target, so a failed write leaves any existing
        // file untouched, and finally removes the temporary file if the move did not happen.
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try { File.WriteAllText(temporary,JsonSerializer.Serialize(values,new JsonSerializerOptions{WriteIndented=true})); File.Move(temporary,path,true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
/// <summary>
/// Dialog that edits a working copy of the shortcut map and saves it only when the user presses
/// Save.
/// </summary>
sealed class ShortcutSettingsWindow:Window {
    internal ShortcutSettingsWindow(string path) {
        Title="Keyboard shortcuts"; Width=760; Height=760; MinWidth=620; MinHeight=440; WindowStartupLocation=WindowStartupLocation.CenterOwner;
        // The lambdas below capture this local. The key handler and Restore replace it, and Clear
        // mutates it in place.
        var values=ShortcutPreferences.Load(path);
        var fields=new Dictionary<string,TextBox>();
        var root=new DockPanel{Margin=new Thickness(20)};
        var help=new TextBlock{Text="Left hand on the keyboard, right hand on the mouse.\nClick a shortcut and press your preferred combination. Clear disables it.\nSaved for your Windows user across restarts and updates. Workspace shortcuts do not run behind dialogs.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,16)};
        DockPanel.SetDock(help,Dock.Top); root.Children.Add(help);
        var footer=new StackPanel(); DockPanel.SetDock(footer,Dock.Bottom); root.Children.Add(footer);
        var status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,10)}; footer.Children.Add(status);
        var actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right}; footer.Children.Add(actions);
        var restore=new Button{Content="Restore defaults"}; actions.Children.Add(restore);
        var save=new Button{Content="Save shortcuts",Style=(Style)FindResource("Primary")}; actions.Children.Add(save);
        // IsCancel lets Escape or a click close the dialog without saving.
        var cancel=new Button{Content="Cancel",IsCancel=true}; actions.Children.Add(cancel);
        var panel=new StackPanel(); root.Children.Add(new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        foreach (var definition in ShortcutPreferences.Definitions) {
            var row=new Grid{Margin=new Thickness(0,5,0,5)}; row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(180)}); row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
            row.Children.Add(new TextBlock{Text=definition.Label+"\n"+definition.Scope,VerticalAlignment=VerticalAlignment.Center});
            var field=new TextBox{IsReadOnly=true,Text=values[definition.Id].Display,ToolTip="Focus here and press a shortcut",Margin=new Thickness(8,0,8,0)}; AutomationProperties.SetName(field,definition.Label+" shortcut"); Grid.SetColumn(field,1); row.Children.Add(field); fields.Add(definition.Id,field);
            field.PreviewKeyDown+=(_,e) => {
                // Alt combinations arrive as Key.System with the real key in SystemKey. Tab and
                // Escape stay unhandled so focus can move and the Cancel button still works.
                var key=e.Key==Key.System ? e.SystemKey : e.Key; if (key is Key.Tab or Key.Escape) return; e.Handled=true;
                // Repeats and lone modifier presses are swallowed but ignored, so the user can
                // hold Ctrl before pressing a letter.
                if (e.IsRepeat || key is >= Key.LeftShift and <= Key.RightAlt || key is Key.LWin or Key.RWin) return;
                // Validation runs on a copy, so a rejected combination leaves the current map
                // unchanged and only shows the reason.
                var candidate=new Dictionary<string,ShortcutKey>(values){[definition.Id]=new ShortcutKey(key,Keyboard.Modifiers)};
                var problem=ShortcutPreferences.Validate(candidate);
                if (problem is not null) { status.Text=problem; return; }
                values=candidate; field.Text=values[definition.Id].Display; status.Text="Shortcut changed. Save to apply.";
            };
            var clear=new Button{Content="Clear"}; Grid.SetColumn(clear,2); row.Children.Add(clear);
            // Clear skips validation because a disabled entry passes every rule.
            clear.Click+=(_,_) => { values[definition.Id]=new ShortcutKey(Key.None,ModifierKeys.None); field.Text="Disabled"; status.Text="Shortcut disabled. Save to apply."; };
            panel.Children.Add(row);
        }
        // Restore swaps in fresh defaults and refreshes every field from them.
        restore.Click+=(_,_) => { values=ShortcutPreferences.Defaults(); foreach (var pair in fields) pair.Value.Text=values[pair.Key].Display; status.Text="Defaults restored. Save to apply."; };
        // On success DialogResult closes the window. I/O and access failures keep it open and show
        // the message.
        save.Click+=(_,_) => { try { ShortcutPreferences.Save(path,values); DialogResult=true; } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { status.Text="Could not save shortcuts: "+exception.Message; } };
        Content=root;
    }
}
