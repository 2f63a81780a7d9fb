/*
 * Pairs a WPF key with modifier keys and renders it as shortcut text for the current UI culture.
 */
using System.Globalization;
using System.Windows.Input;

namespace E2ETester.Desktop;


internal sealed record ShortcutKey(Key Key, ModifierKeys Modifiers)
{
    /// <summary>
    /// Key.None shows "Disabled", so a KeyGesture is only built when a real key is set.
    /// </summary>
    public string Display => Key == Key.None ? "Disabled" : new KeyGesture(Key, Modifiers).GetDisplayStringForCulture(CultureInfo.CurrentUICulture);
}
