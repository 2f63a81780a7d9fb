/*
 * Checks how unsaved work is handled at exit in three stages. The first drives the view model's
 * exit methods directly. The second closes a real window and answers its prompt with simulated
 * button clicks. The third shows the prompt window alone and saves its rendering as a PNG next to
 * the given path. Each stage throws InvalidOperationException at the first failed expectation. All
 * stages share one temporary workspace, so later models restore what earlier ones persisted.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace E2ETester.Desktop;

/// <summary>Smoke check of the unsaved-work handling when the application exits.</summary>
internal static class ExitSmoke
{
    public static async Task RunAsync(Window owner, string path)
    {
        // A new GUID-named folder under the temp path keeps each run's drafts apart from other
        // runs.
        var workspace = Path.Combine(Path.GetTempPath(), "E2ETester-exit-test", Guid.NewGuid().ToString("N"));

        using (var model = new MainViewModel(workspace, null))
        {
            if (model.HasUnsavedWork)
            {
                throw new InvalidOperationException("Fresh package incorrectly dirty.");
            }

            model.PackageTitle = "Saved on exit";
            model.SelectedCase.Query[0].Value = "retained-edit";
            model.Database.Draft.Sql = "SELECT 'query draft'";
            // SaveDraftAsync must act only as a recovery autosave, so the model still has to
            // report unsaved work afterwards.
            await model.SaveDraftAsync();
            if (!model.HasUnsavedWork)
            {
                throw new InvalidOperationException("Recovery autosave must not count as explicit save.");
            }

            // PrepareToExitAsync returns whether exit may go ahead; Cancel must return false and
            // keep the edits dirty.
            if (await model.PrepareToExitAsync(ExitChoice.Cancel) || !model.HasUnsavedWork)
            {
                throw new InvalidOperationException("Cancel discarded edits.");
            }

            if (!await model.PrepareToExitAsync(ExitChoice.Save) || model.HasUnsavedWork)
            {
                throw new InvalidOperationException("Save-and-exit did not save the current draft.");
            }

            model.PackageTitle = "Not saved";
            // Exit without saving must return true but still count the new title as unsaved.
            if (!await model.PrepareToExitAsync(ExitChoice.WithoutSaving) || !model.HasUnsavedWork)
            {
                throw new InvalidOperationException("Exit without saving incorrectly marked work saved.");
            }
        }

        // A second model on the same workspace checks that the Save choice persisted all three
        // edits made before it.
        using (var model = new MainViewModel(workspace, null))
        {
            await model.RestoreDraft.RunAsync();
            if (model.HasUnsavedWork
                || model.PackageTitle != "Saved on exit"
                || model.SelectedCase?.Query[0].Value != "retained-edit"
                || model.Database.Draft.Sql != "SELECT 'query draft'")
            {
                throw new InvalidOperationException("Saved exit draft failed to restore.");
            }

            model.SelectedCase.Query[0].Value = "new edit";
            await model.SaveDraft.RunAsync();
            if (model.HasUnsavedWork)
            {
                throw new InvalidOperationException("Explicit Save draft failed to clear dirty state.");
            }
        }

        var closingModel = new MainViewModel(Path.Combine(workspace, "window"), null);
        var closingWindow = new MainWindow(closingModel, true, true, null, null)
        {
            Owner = owner,
            ShowInTaskbar = false
        };
        closingWindow.Show();
        // Awaiting an empty action at ApplicationIdle priority lets the window finish loading and
        // layout before the test goes on.
        await owner.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);

        closingModel.PackageTitle = "Real close flow";
        // The click is queued before Close, so it runs from the dispatcher while the close
        // handling shows the prompt.
        ClickWhenPrompted("Cancel");
        closingWindow.Close();
        // After Cancel the window must stay visible with the edit still dirty.
        if (!closingWindow.IsVisible || !closingModel.HasUnsavedWork)
        {
            throw new InvalidOperationException("Actual close Cancel failed.");
        }

        ClickWhenPrompted("Save and exit");
        closingWindow.Close();
        await owner.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        if (closingWindow.IsVisible)
        {
            throw new InvalidOperationException("Actual save-and-exit did not close.");
        }

        // The window stage used the "window" subfolder, so reloading it shows whether Save and
        // exit persisted the title.
        using (var model = new MainViewModel(Path.Combine(workspace, "window"), null))
        {
            await model.RestoreDraft.RunAsync();
            if (model.PackageTitle != "Real close flow")
            {
                throw new InvalidOperationException("Actual close did not persist edits.");
            }
        }

        var prompt = new UnsavedChangesWindow
        {
            Owner = owner,
            ShowInTaskbar = false
        };
        prompt.Show();
        await owner.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        prompt.UpdateLayout();

        // At 96 DPI one pixel equals one device-independent unit, so the bitmap matches the layout
        // size; the casts drop any fraction.
        var bitmap = new RenderTargetBitmap((int)prompt.ActualWidth, (int)prompt.ActualHeight, 96d, 96d, PixelFormats.Pbgra32);
        bitmap.Render(prompt);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var file = File.Create(path + ".exit.png"))
        {
            encoder.Save(file);
        }

        prompt.Close();
        // Closing the prompt without clicking any button must leave Choice at Cancel.
        if (prompt.Choice != ExitChoice.Cancel)
        {
            throw new InvalidOperationException("Dismissal must default to Cancel.");
        }

        void ClickWhenPrompted(string caption)
        {
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Single throws if no prompt or more than one prompt is open, which fails the run
                // instead of clicking an unknown dialog.
                var dialog = System.Windows.Application.Current.Windows.OfType<UnsavedChangesWindow>().Single();
                // Raising ClickEvent on the button runs its Click handlers without any mouse
                // input.
                FindButton(dialog, caption).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }));
        }
    }

    /// <summary>
    /// Searches the visual tree depth first for a Button whose content text exactly equals the
    /// caption. It returns the first match in child order, or null when none matches.
    /// </summary>
    private static Button FindButton(DependencyObject root, string caption)
    {
        if (root is Button button && button.Content?.ToString() == caption)
        {
            return button;
        }

        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var found = FindButton(VisualTreeHelper.GetChild(root, index), caption);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }
}
