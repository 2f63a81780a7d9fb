/*
 * Holds the product name, credit and licence text shown to users, derives version strings from the
 * assembly attributes, and reads bundled notice files from the application's packaged resources.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace E2ETester.Desktop;

/// <summary>Single source of truth for visible product metadata and bundled notices.</summary>
public static class AppInfo
{
    public const string Name = "E2E Tester";
    public const string Creator = "briritec";
    public const string Website = "https://briritec.org";
    public const string Copyright = "Copyright (c) 2026 briritec and E2E Tester contributors";

    public static string Build =>
        typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(AppInfo).Assembly.GetName().Version?.ToString(3)
        ?? "unknown";

    /// <summary>
    /// Drops any build metadata after '+', so "1.2.0+abc123" becomes "1.2.0"; a value without '+'
    /// passes through unchanged.
    /// </summary>
    public static string Version => Build.Split('+')[0];
    /// <summary>User-facing version; the build remains available in details.</summary>
    public static string VersionLabel => "v" + Version;

    public static string Details =>
        $"{Name} {VersionLabel}\n" +
        "Guided API testing for Windows\n" +
        $"Created by {Creator}\n{Website}\n{Copyright}\n" +
        "Licensed under the MIT License\n" +
        $"Build: {Build}\n" +
        $"Runtime: {RuntimeInformation.FrameworkDescription}\n" +
        $"Architecture: {RuntimeInformation.ProcessArchitecture}";

    /// <summary>
    /// Resolves the name under the About folder of the application's own resources, so it needs a
    /// running WPF Application and an embedded resource of that exact name.
    /// </summary>
    public static string ReadNotice(string name)
    {
        var resource = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/About/" + name, UriKind.Absolute)).Stream;
        using var reader = new StreamReader(resource);
        return reader.ReadToEnd();
    }
}
