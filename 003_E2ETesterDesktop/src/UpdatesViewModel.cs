/*
 * Backs the updates window: it loads and saves the release-feed preference, reads a Velopack
 * release feed, lists the full packages it offers newest first, and downloads and applies a chosen
 * version with a restart. LoadAsync tries each feed candidate in turn, keeps the UpdateManager of
 * the first that answers and fills Versions. InstallAsync later uses that manager and the current
 * selection. Busy, Selected, Source and the manager together decide which commands can run, so the
 * setters that change them call Refresh to re-evaluate them. Changing Source drops the manager, so
 * installing needs a fresh load first.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Velopack;
using Velopack.Sources;

namespace E2ETester.Desktop;

public sealed class UpdatesViewModel : Observable
{
    /// <summary>
    /// Awaited just before the update is applied, and only after the download finished and was not
    /// cancelled.
    /// </summary>
    private readonly Func<Task> prepare;
    private readonly string? workspace;
    /// <summary>
    /// Set only by a successful load and cleared when Source changes; Install stays disabled while
    /// it is null or not installed.
    /// </summary>
    private UpdateManager? manager;
    private string source = "";
    private VelopackAsset? selected;
    private string status = "Set a release feed, save settings, then check for updates. Updates are downloaded and installed only when you choose.";
    private bool busy, checkOnStartup = true;
    /// <summary>
    /// Exists only while an install is downloading; Cancel is enabled only while it is non-null and
    /// Busy is true.
    /// </summary>
    private CancellationTokenSource? cancellation;
    private readonly string settingsDirectory;

    public ObservableCollection<VelopackAsset> Versions { get; } = [];

    public UpdatesViewModel(Func<Task> prepare, string? settingsDirectory = null, string? workspace = null)
    {
        this.prepare = prepare;
        this.workspace = workspace;
        this.settingsDirectory = settingsDirectory ?? UpdatePreferences.DirectoryPath;
        // If the stored preferences cannot be read, the defaults stay in place: an empty feed with
        // startup checks on.
        try
        {
            var preferences = UpdatePreferences.Load(this.settingsDirectory);
            source = preferences.Source;
            checkOnStartup = preferences.CheckOnStartup;
        }
        catch
        {
            status = "Update settings could not be read. Enter and save your feed again.";
        }
        // Saving validates a non-empty feed through CreateSource first, so an invalid address is
        // reported and nothing is written.
        SaveSettings = new(() =>
        {
            try
            {
                SavePreferences();
                Status = "Update settings saved. Startup checks never download or install automatically.";
            }
            catch
            {
                Status = "Could not save settings. Use an HTTPS feed directory or an absolute local folder.";
            }
        }, () => !Busy);
        RefreshVersions = new(LoadAsync, _ =>
            Status = "Could not read this release feed. It must serve releases.win.json and its package files. Check the address and network connection.",
            () => !Busy);
        // Install needs a loaded, installed manager and a selection that differs from the running
        // version; selecting the running version keeps it disabled.
        Install = new(InstallAsync, _ =>
            Status = "Version installation did not complete. Your current application and workspace remain available.",
            () => !Busy && Selected is not null && manager?.IsInstalled == true && Selected.Version != manager.CurrentVersion);
        Cancel = new(() => cancellation?.Cancel(), () => Busy && cancellation is not null);
    }

    public bool CheckOnStartup
    {
        get => checkOnStartup;
        set => Set(ref checkOnStartup, value);
    }

    /// <summary>
    /// Compares against the assembly version; with assets 1.2.0 and 1.0.0 and a current 1.1.0, this
    /// is true.
    /// </summary>
    public bool HasNewerVersion =>
        Versions.Any(a => a.Version > SemanticVersion.Parse(CurrentVersion));

    /// <summary>
    /// Versions is filled in descending version order, so its first item is the newest.
    /// </summary>
    public string? NewestVersion =>
        HasNewerVersion ? Versions.First().Version.ToString() : null;
    public string Source
    {
        get => source;
        set
        {
            // Set reports whether the value changed; only then are the list, selection and manager
            // dropped, because they belong to the previous feed.
            if (Set(ref source, value))
            {
                Versions.Clear(); Selected = null; manager = null; Refresh();
            }
        }
    }
    public string Status { get => status; private set => Set(ref status, value); }
    /// <summary>
    /// Major.minor.build of the application assembly, for example 1.4.2, or "unknown" when it
    /// carries no version.
    /// </summary>
    public string CurrentVersion => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "unknown";
    public bool Busy
    {
        get => busy;
        // Besides raising its own change, a Busy change updates CanEdit and re-evaluates every
        // command's can-execute state.
        private set { Set(ref busy, value); Changed(nameof(CanEdit)); Refresh(); }
    }
    public bool CanEdit => !Busy;
    public VelopackAsset? Selected
    {
        get => selected;
        set { Set(ref selected, value); Changed(nameof(InstallLabel)); Refresh(); }
    }
    /// <summary>
    /// Chooses the roll-back wording when the selection is older than the installed version, e.g.
    /// selected 1.0.0 under current 1.2.0; with no manager it falls back to the install wording.
    /// </summary>
    public string InstallLabel =>
        manager?.CurrentVersion is { } current && Selected?.Version < current
            ? "Roll back to selected version"
            : "Install selected version";

    public AsyncCommand RefreshVersions { get; }
    public AsyncCommand Install { get; }
    public ActionCommand Cancel { get; }
    public ActionCommand SaveSettings { get; }

    /// <summary>
    /// The null-conditional calls tolerate being reached before the constructor has assigned the
    /// commands.
    /// </summary>
    private void Refresh()
    {
        RefreshVersions?.Refresh();
        Install?.Refresh();
        Cancel?.Refresh();
        SaveSettings?.Refresh();
    }

    private void SavePreferences()
    {
        // An empty feed is saved as-is, clearing the stored feed; a non-empty one must pass
        // CreateSource, which throws on an invalid address before anything is saved.
        var value = Source.Trim();
        if (value.Length > 0)
        {
            CreateSource(value);
        }
        new UpdatePreferences(value, CheckOnStartup).Save(settingsDirectory);
    }

    /// <summary>
    /// Returns true only when the startup preference is on, a feed is set, the load succeeds and it
    /// lists a version newer than the running one; load errors become a status message and false.
    /// </summary>
    internal async Task<bool> CheckAtStartupAsync()
    {
        if (!CheckOnStartup || string.IsNullOrWhiteSpace(Source))
        {
            return false;
        }
        try
        {
            await LoadAsync();
            return HasNewerVersion;
        }
        catch
        {
            Status = "Could not check for updates. Retry from Tools → Updates and settings.";
            return false;
        }
    }

    internal static IUpdateSource CreateSource(string value)
    {
        if (Path.IsPathFullyQualified(value) && !value.Contains("://"))
        {
            return new SimpleFileSource(new DirectoryInfo(value));
        }
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length > 0 ||
            uri.Query.Length > 0 ||
            uri.Fragment.Length > 0)
        {
            throw new InvalidDataException(
                "Use an HTTPS release-feed directory without credentials, or an absolute local folder.");
        }
        return new SimpleWebSource(uri.AbsoluteUri);
    }

    private async Task LoadAsync()
    {
        // Clearing the list and selection up front means a failed load leaves nothing selectable
        // from the previous feed.
        Busy = true; Versions.Clear(); Selected = null;
        try
        {
            var candidates = UpdatePreferences.SourceCandidates(Source);
            IUpdateSource? updateSource = null;
            UpdateManager? nextManager = null;
            List<VelopackAsset>? assets = null;
            string? usedCandidate = null;
            Exception? failure = null;
            // Candidates are tried in order; each gets 30 seconds to return its release feed, and
            // the first success ends the loop. Each failure is kept so the last one can be
            // rethrown if none succeed.
            foreach (var candidate in candidates)
            {
                try
                {
                    var attemptSource = CreateSource(candidate);
                    var feed = await attemptSource.GetReleaseFeed(Velopack.Logging.NullVelopackLogger.Instance, "E2ETester", "win")
                        .WaitAsync(TimeSpan.FromSeconds(30));
                    updateSource = attemptSource;
                    nextManager = new UpdateManager(attemptSource);
                    assets = feed.Assets.ToList();
                    usedCandidate = candidate;
                    break;
                }
                catch (Exception exception)
                {
                    failure = exception;
                }
            }
            if (updateSource is null || nextManager is null || assets is null || usedCandidate is null)
            {
                throw failure ?? new InvalidDataException("No update feed source was available.");
            }
            // The manager is replaced only after a feed was read, so a failed load keeps whatever
            // manager was there before.
            manager = nextManager;
            // Only full packages of this application are listed, newest first, so the first item
            // becomes the default selection.
            foreach (var asset in assets.Where(a => a.Type == VelopackAssetType.Full &&
                                                    a.PackageId == "E2ETester")
                                         .OrderByDescending(a => a.Version))
            {
                Versions.Add(asset);
            }
            Selected = Versions.FirstOrDefault();
            // Persisting after a successful load stores the feed that was just shown to answer.
            SavePreferences();
            var availability = Versions.Count == 0
                ? "The feed contains no compatible versions."
                : HasNewerVersion
                    ? $"Version {NewestVersion} is available."
                    : "You're up to date.";
            // A case-insensitive mismatch between the candidate used and the typed feed means a
            // fallback candidate answered, which the status then mentions.
            if (!string.Equals(usedCandidate, Source.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                availability = "Primary feed unavailable; using the briritec mirror. " + availability;
            }
            Status = availability + (manager.IsInstalled
                ? " Select a version to install or roll back. A workspace backup is created before applying."
                : " Use the Velopack installer to enable installation and rollback; the standalone executable cannot replace itself.");
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// The full path keeps the workspace argument valid whatever the restarted process's working
    /// directory; --dark is appended only for the dark theme.
    /// </summary>
    internal static string[] RestartArguments(string workspace, bool dark)
    {
        return dark
            ? [$"--workspace={Path.GetFullPath(workspace)}", "--dark"]
            : [$"--workspace={Path.GetFullPath(workspace)}"];
    }

    private async Task InstallAsync()
    {
        // Nothing happens without a selection and an installed manager; the dialog defaults to No,
        // so dismissing it also cancels.
        if (Selected is not { } target || manager is not { IsInstalled: true } updater)
        {
            return;
        }
        var confirmation = MessageBox.Show(
            $"Install version {target.Version} and restart?\n\nThe current draft and a workspace backup will be saved first. Older versions may not understand newer test features. Browser data stays outside the installation.",
            "Change application version", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }
        Busy = true;
        cancellation = new();
        Refresh();
        try
        {
            // The second argument marks a downgrade when the target is older than the running
            // version.
            var info = new UpdateInfo(target, updater.CurrentVersion is { } current && target.Version < current);
            var dispatcher = System.Windows.Application.Current.Dispatcher;
            // Progress is posted to the UI dispatcher so Status, which the window binds to,
            // changes on the UI thread.
            await updater.DownloadUpdatesAsync(info, percent => dispatcher.BeginInvoke(() =>
                Status = $"Downloading {target.Version}: {percent}%"), cancellation.Token);
            // A cancellation that arrives after the download has finished still stops here, before
            // prepare runs and anything is applied.
            cancellation.Token.ThrowIfCancellationRequested();
            await prepare();
            // A missing workspace throws here, after the download; since only cancellation is
            // caught locally, the Install command's error handler reports it.
            var arguments = RestartArguments(
                workspace ?? throw new InvalidOperationException("Current workspace is unavailable."), ThemeManager.IsDark);
            updater.ApplyUpdatesAndRestart(target, arguments);
        }
        catch (OperationCanceledException)
        {
            Status = "Download cancelled. No application version was changed.";
        }
        finally { cancellation.Dispose(); cancellation = null; Busy = false; }
    }
}
