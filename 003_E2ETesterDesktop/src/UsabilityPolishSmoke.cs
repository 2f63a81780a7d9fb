/*
 * Smoke test driving real windows: it first checks that numeric permission input and the flag
 * check boxes of a PreparationWindow stay in sync, then runs a package in one MainViewModel, saves
 * a draft and reports, and reopens the same folders in a second MainViewModel. The resumed model
 * must restore the run label, selected case, remembered connection and raw body, and its
 * MainWindow must show a themed check selector and visible activity feedback. Each failed
 * expectation throws InvalidOperationException; a screenshot of the open check selector is written
 * beside the given path.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Desktop;

internal static class UsabilityPolishSmoke
{
    internal static async Task RunAsync(Window owner, string screenshot)
    {
        var check = new PreparationWindow(new PreparationPlan
        {
            Table = "accounts",
            ValueJson = "0",
            Flags = [new PreparationFlag("None", 0), new PreparationFlag("Read", 4), new PreparationFlag("Edit", 8)],
        }, allowNumericPermissions: true);
        check.Owner = owner;
        check.Show();
        check.UpdateLayout();
        // Children walks the shown window's visual tree, which is why Show and UpdateLayout come
        // first; the indices below assume the check boxes appear in the plan's flag order None,
        // Read, Edit.
        var box = Children(check).OfType<TextBox>().Single();
        var flags = Children(check).OfType<CheckBox>().ToList();
        // 268 is 256 + 8 + 4, so Read and Edit must be checked and None not; 256 matches no flag.
        box.Text = "268";
        if (flags[0].IsChecked == true || flags[1].IsChecked != true || flags[2].IsChecked != true)
        {
            throw new InvalidOperationException("Numeric permission input did not select flags.");
        }
        flags[1].IsChecked = false;
        // Setting IsChecked does not raise Click, so the click is raised by hand; clearing Read
        // from 268 must give 264, keeping the unmatched 256 bit.
        flags[1].RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        if (box.Text != "264") { throw new InvalidOperationException("Flag toggle lost unknown permission bits."); }
        box.Text = "0";
        if (flags[0].IsChecked != true || flags.Skip(1).Any(f => f.IsChecked == true))
        {
            throw new InvalidOperationException("Zero permissions did not reset checkboxes.");
        }
        // Text that is not a number must leave no flag checked.
        box.Text = "invalid";
        if (flags.Any(f => f.IsChecked == true))
        {
            throw new InvalidOperationException("Invalid input retained misleading flags.");
        }
        check.Close();

        // A fresh temp folder per run keeps the workspace, sessions and reports of separate runs
        // apart.
        var root = Path.Combine(Path.GetTempPath(), "E2E-polish-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var source = Path.Combine(root, "source-package-name.jsee");
        File.WriteAllText(source, PackageJson.Write(SuiteDefaults.Create("New API test suite", "https://api.example.test")));
        string runLabel;
        using (var model = new MainViewModel(Path.Combine(root, "workspace"), Path.Combine(root, "Sessions")))
        {
            model.OpenPackageFile(source);
            var connection = new ConnectionEditor
            {
                Alias = "remembered-db",
                Provider = DatabaseProvider.Sqlite,
                ConnectionString = "Data Source=test.db",
                RememberLocally = true,
            };
            model.Database.SaveConnectionDefaults(connection, false);
            model.SelectedIdentity.Secret = "local-sign-in-placeholder";
            // The run creates the run label that the resumed model must reproduce.
            await model.Send.RunAsync();
            runLabel = model.RunLabel;
            model.SelectedCase = model.Cases[1];
            // A body marked sensitive must still be saved and restored character for character, as
            // checked after resuming.
            model.SelectedCase.Body = "{\"groupToken\":\"original-resumed-value\",\"note\":\"[REDACTED]\"}";
            model.SelectedCase.BodySensitive = true;
            await model.SaveDraftAsync();
            var paired = await model.SaveLocalReportsAsync();
            // Report names must start with the opened package's file name stem followed by
            // _report.
            if (!Path.GetFileName(paired.Machine).StartsWith("source-package-name_report") || !File.Exists(paired.Human))
            {
                throw new InvalidOperationException("Local paired reports lost source filename.");
            }
        }
        // A new model on the same workspace and sessions folders stands for a restarted
        // application.
        using (var resumed = new MainViewModel(Path.Combine(root, "workspace"), Path.Combine(root, "Sessions")))
        {
            await resumed.RestoreDraft.RunAsync();
            if (resumed.RunLabel != runLabel || resumed.SelectedCase != resumed.Cases[1] ||
                !resumed.Database.Connections.Any(c => c.Alias == "remembered-db" && c.RememberLocally))
            {
                throw new InvalidOperationException("Restart lost run position or remembered connection.");
            }
            if (resumed.SelectedCase.Body != "{\"groupToken\":\"original-resumed-value\",\"note\":\"[REDACTED]\"}")
            {
                throw new InvalidOperationException("Saving/resuming changed raw draft values.");
            }
            var window = new MainWindow(resumed, false) { Owner = owner };
            window.Show();
            resumed.SelectedCase = resumed.Cases[1];
            resumed.AddCheck.Execute(null);
            window.RequestTabs.SelectedIndex = 4;
            // Waiting for ApplicationIdle lets the tab switch finish layout and templating before
            // the visual tree is searched.
            await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            var adaptiveCombo = Children(window).OfType<ComboBox>()
                .First(c => c.ItemsSource is CheckKind[]);
            // The selector is found by its CheckKind[] items source and must carry the window's
            // implicit ComboBox style.
            if (adaptiveCombo.Style != window.FindResource(typeof(ComboBox)))
            {
                throw new InvalidOperationException("Check selector lost its themed style.");
            }
            adaptiveCombo.IsDropDownOpen = true;
            window.UpdateLayout();
            // Renders the window at 96 DPI with the dropdown open, then saves it as a PNG named
            // after the screenshot path plus .checks.png.
            var frame = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight,
                96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            frame.Render(window);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(frame));
            using (var shot = File.Create(screenshot + ".checks.png")) { encoder.Save(shot); }
            adaptiveCombo.IsDropDownOpen = false;
            // Setting Message must show the activity banner with the same text.
            resumed.Message = "Connection saved successfully.";
            if (window.ActivityBanner.Visibility != Visibility.Visible ||
                window.ActivityText.Text != resumed.Message)
            {
                throw new InvalidOperationException("Action feedback is not visible.");
            }
            var recovered = await resumed.SaveLocalReportsAsync();
            window.Close();
            if (!Path.GetFileName(recovered.Machine).StartsWith("source-package-name_report"))
            {
                throw new InvalidOperationException("Recovered run lost report naming.");
            }
        }
    }

    /// <summary>
    /// Depth-first, pre-order and lazy: each child is yielded before its own descendants.
    /// </summary>
    private static IEnumerable<DependencyObject> Children(DependencyObject parent)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var descendant in Children(child)) { yield return descendant; }
        }
    }
}
