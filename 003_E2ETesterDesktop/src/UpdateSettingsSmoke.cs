using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace E2ETester.Desktop;

internal static class UpdateSettingsSmoke
{
    /// <summary>
    /// Exercises update settings against a throwaway feed in the temp folder and writes a
    /// screenshot of the updates window.
    /// </summary>
    internal static async Task RunAsync(Window owner, string screenshot)
    {
        var root = Path.Combine(Path.GetTempPath(),
            "update-settings-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var feed = Path.Combine(root, "feed");
        Directory.CreateDirectory(feed);
        // The feed lists 99.0.0 and 0.0.1, so the check has to report 99.0.0 as the newest
        // version.
        await File.WriteAllTextAsync(Path.Combine(feed, "releases.win.json"),
            "{\"Assets\":[{\"PackageId\":\"E2ETester\",\"Version\":\"99.0.0\",\"Type\":\"Full\",\"FileName\":\"future.nupkg\",\"SHA1\":\"0000000000000000000000000000000000000000\",\"Size\":1},{\"PackageId\":\"E2ETester\",\"Version\":\"0.0.1\",\"Type\":\"Full\",\"FileName\":\"old.nupkg\",\"SHA1\":\"0000000000000000000000000000000000000000\",\"Size\":1}]}");
        var settings = Path.Combine(root, "settings");
        if (!UpdatePreferences.SourceCandidates(UpdatePreferences.PrimarySource).SequenceEqual(
            [UpdatePreferences.PrimarySource, UpdatePreferences.MirrorSource]))
        {
            throw new InvalidOperationException("Primary update feed did not include its mirror fallback.");
        }
        if (!UpdatePreferences.SourceCandidates("https://updates.example.test/releases/")
            .SequenceEqual(["https://updates.example.test/releases/"]))
        {
            throw new InvalidOperationException("Custom update feed unexpectedly gained a mirror.");
        }
        // This apply callback throws, so any attempt to install during a check fails the run.
        var writer = new UpdatesViewModel(() =>
            throw new InvalidOperationException("Checking must never apply an update."), settings)
        { Source = feed, CheckOnStartup = true };
        writer.SaveSettings.Execute(null);
        // A fresh view model over the same folder shows that saved settings come back after a
        // restart.
        var reopened = new UpdatesViewModel(() => Task.CompletedTask, settings);
        if (reopened.Source != feed || !await reopened.CheckAtStartupAsync() || reopened.NewestVersion != "99.0.0")
            throw new InvalidOperationException("Startup update detection/settings recovery failed.");
        reopened.CheckOnStartup = false;
        reopened.SaveSettings.Execute(null);
        // With startup checks turned off and saved, a reloaded view model must report no update.
        if (await new UpdatesViewModel(() => Task.CompletedTask, settings).CheckAtStartupAsync())
            throw new InvalidOperationException("Disabled startup checks ran.");
        // Replaces the feed so it only holds 0.0.1, which must not be offered as an upgrade.
        await File.WriteAllTextAsync(Path.Combine(feed, "releases.win.json"),
            "{\"Assets\":[{\"PackageId\":\"E2ETester\",\"Version\":\"0.0.1\",\"Type\":\"Full\",\"FileName\":\"old.nupkg\",\"SHA1\":\"0000000000000000000000000000000000000000\",\"Size\":1}]}");
        reopened.CheckOnStartup = true;
        if (await reopened.CheckAtStartupAsync() || !reopened.Status.Contains("up to date"))
            throw new InvalidOperationException("Older feed prompted an upgrade.");
        var window = new UpdatesWindow(reopened) { Owner = owner };
        window.Show();
        // Waits until the dispatcher reaches idle priority so the window is laid out before it is
        // captured.
        await owner.Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight,
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(screenshot + ".updates.png"))
        {
            encoder.Save(stream);
        }
        while (reopened.Busy) await Task.Delay(20);
        window.Close();
        // A feed folder that does not exist must produce no update notification.
        reopened.Source = Path.Combine(root, "missing");
        if (await reopened.CheckAtStartupAsync())
            throw new InvalidOperationException("Missing feed produced update notification.");
    }
}
