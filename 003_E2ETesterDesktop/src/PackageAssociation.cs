using Microsoft.Win32;

namespace E2ETester.Desktop;

/// <summary>
/// Opens .jsee packages with this program for the current Windows user (HKCU, no elevation).
/// Registering again rewrites the same keys, so it runs on every normal start and follows the
/// program when it moves.
/// </summary>
public static class PackageAssociation
{
    const string ProgId = "E2ETester.Package";

    /// <summary>
    /// The program is quoted and the package path is passed as a quoted "%1", so paths with
    /// spaces arrive as one argument.
    /// </summary>
    public static string Command(string exePath) => $"\"{exePath}\" \"%1\"";

    public static string Register()
    {
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("The program path is unknown.");
        using (var extension = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.jsee")) extension.SetValue("", ProgId);
        using (var type = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId))
        {
            type.SetValue("", "E2E Tester package");
            using (var icon = type.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{exe}\",0");
            using (var command = type.CreateSubKey(@"shell\open\command")) command.SetValue("", Command(exe));
        }
        return ".jsee packages open with E2E Tester.";
    }
}
