using System.IO;
using System.Windows;
using System.Windows.Media;

namespace E2ETester.Desktop;

/// <summary>
/// Swaps the shared brush resources between a light and a dark palette, keeping the current choice
/// in IsDark.
/// </summary>
public static class ThemeManager
{
    public static bool IsDark { get; private set; }

    public static void Initialize(bool loadPreference)
    {
        var dark = false;
        // Only the exact file content "dark" selects the dark theme; a missing, unreadable or
        // different file falls back to light.
        try { dark = loadPreference && File.Exists(PreferencePath) && File.ReadAllText(PreferencePath) == "dark"; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        // persist is false so that loading a preference never rewrites the file it was just read
        // from.
        Apply(dark, persist: false);
    }

    public static void Apply(bool dark, bool persist = true)
    {
        IsDark = dark;
        var resources = System.Windows.Application.Current.Resources;
        foreach (var (key, value) in new Dictionary<string, string>
        {
            ["Ink"] = dark ? "#e6edf3" : "#1f2328",
            ["Muted"] = dark ? "#9198a1" : "#59636e",
            ["Line"] = dark ? "#3d444d" : "#d1d9e0",
            ["Canvas"] = dark ? "#0d1117" : "#f6f8fa",
            ["Surface"] = dark ? "#161b22" : "#ffffff",
            ["ControlBackground"] = dark ? "#0d1117" : "#ffffff",
            ["Selection"] = dark ? "#1f334a" : "#ddf4ff",
            ["Accent"] = dark ? "#238636" : "#1f883d",
            ["AccentInk"] = dark ? "#3fb950" : "#116329",
            ["PrimaryText"] = "#ffffff",
            ["DangerInk"] = dark ? "#ff7b72" : "#cf222e",
            ["PassBadge"] = dark ? "#238636" : "#1a7f37",
            ["FailBadge"] = dark ? "#da3633" : "#cf222e",
            ["WarnBadge"] = dark ? "#9e6a03" : "#bf8700",
            ["Link"] = dark ? "#58a6ff" : "#0969da",
            ["HeaderBackground"] = dark ? "#010409" : "#f6f8fa",
        })
        {
            // Each key is replaced with a new brush instead of being mutated, so DynamicResource
            // consumers pick up the change.
            resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
        }

        // Points the system colour keys at the palette brushes so stock controls that read
        // SystemColors follow the theme too.
        foreach (var (key, source) in new (ResourceKey Key, string Source)[]
        {
            (SystemColors.WindowBrushKey, "Surface"),
            (SystemColors.WindowTextBrushKey, "Ink"),
            (SystemColors.ControlBrushKey, "Canvas"),
            (SystemColors.ControlTextBrushKey, "Ink"),
            (SystemColors.HighlightBrushKey, "Selection"),
            (SystemColors.HighlightTextBrushKey, "Ink"),
            (SystemColors.GrayTextBrushKey, "Muted"),
        })
        {
            // Must run after the palette loop, because it copies the brushes that loop has just
            // stored.
            resources[key] = resources[source];
        }

        if (persist)
        {
            // A failure to save the preference is ignored; the theme is still applied for this
            // session.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
                File.WriteAllText(PreferencePath, dark ? "dark" : "light");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    private static string PreferencePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "E2ETester",
        "theme.txt");
}
