using System.IO;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;

namespace E2ETester.Desktop;

internal static class UpdateSmoke
{
    /// <summary>
    /// Downloads a chosen release from a local feed and applies it, restarting into a smoke run
    /// that asserts the new version.
    /// </summary>
    public static async Task RunAsync(string[] args, string screenshot)
    {
        var feed = Path.GetFullPath(args.Single(a => a.StartsWith("--update-exercise=")).Substring("--update-exercise=".Length));
        var targetVersion = args.Single(a => a.StartsWith("--update-target="))
            .Substring("--update-target=".Length);
        var source = new SimpleFileSource(new DirectoryInfo(feed));
        var manager = new UpdateManager(source);
        // Refuses to run unless the app is an installed portable bundle.
        if (!manager.IsInstalled || !manager.IsPortable) throw new InvalidOperationException("Update smoke requires an isolated Velopack portable bundle, not a real installation.");
        var upstream = await source.GetReleaseFeed(NullVelopackLogger.Instance, manager.AppId, "win");
        var target = upstream.Assets.Single(a => a.Type == VelopackAssetType.Full && a.Version.ToString() == targetVersion);
        // A target older than the running version is marked as a downgrade; otherwise it could not
        // be applied.
        var downgrade = target.Version < manager.CurrentVersion;
        var update = new UpdateInfo(target, downgrade);
        await manager.DownloadUpdatesAsync(update);
        await File.WriteAllTextAsync(screenshot + ".prepared.txt", $"{manager.CurrentVersion} -> {target.Version}; downgrade={downgrade}");
        // The restarted app gets a screenshot path and the version it is expected to report.
        manager.ApplyUpdatesAndRestart(target, ["--smoke=" + screenshot + ".applied.png", "--assert-version=" + targetVersion]);
    }
}
