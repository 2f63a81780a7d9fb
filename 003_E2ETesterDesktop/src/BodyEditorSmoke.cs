/*
 * Checks the request-body editor in a real window. It builds a throwaway view model in a unique
 * temp folder with one case whose body is sent, hosts RequestBodyView in a small dialog and edits
 * the text twice. After each step it checks visibility, editor height, scrollability and the
 * case's Body and OriginalBody values, and throws InvalidOperationException on the first failed
 * check. It then saves a PNG of the dialog; the dialog is closed in every case.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace E2ETester.Desktop;

/// <summary>Raw DOM smoke for the inline request-body editor and its scroll layout.</summary>
internal static class BodyEditorSmoke
{
    internal static async Task RunAsync(Window owner, string screenshot)
    {
        // A new GUID folder per run keeps repeated runs from reusing each other's state; the model
        // is disposed when the method returns.
        using var model = new MainViewModel(
            Path.Combine(Path.GetTempPath(), "e2e-body-layout-" + Guid.NewGuid().ToString("N")));
        var selected = new CaseEditor(new Core.TestCase
        {
            Request = new Core.RequestDefinition
            {
                SendBody = true,
                Body = "{\"name\":\"original\"}"
            }
        });
        model.Cases.Add(selected);
        model.SelectedCase = selected;
        var view = new RequestBodyView { DataContext = model };
        var dialog = new Window
        {
            Owner = owner,
            Content = view,
            Width = 520,
            Height = 300,
            Title = "Body editor regression"
        };
        try
        {
            dialog.Show();
            // Awaiting an empty item at ApplicationIdle priority lets pending layout and binding
            // work finish, so ActualHeight and bound properties are current before they are read.
            await dialog.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            view.BodyEditor.Text = "{\"name\":\"first edit\"}";
            await dialog.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // After the first edit, the case must report a changed body and show the original-body
            // expander, while the editor keeps at least 100 pixels of height.
            if (!selected.BodyChanged || view.OriginalBodyExpander.Visibility != Visibility.Visible ||
                view.BodyEditor.ActualHeight < 100)
                throw new InvalidOperationException("Changed body collapsed its editor.");
            // UpdateLayout measures synchronously after expanding the original body, so the next
            // check sees the new sizes; the scroll viewer must then have room to scroll rather
            // than shrink the editor.
            view.OriginalBodyExpander.IsExpanded = true; dialog.UpdateLayout();
            if (view.BodyEditor.ActualHeight < 100 || view.BodyScroll.ScrollableHeight <= 0)
                throw new InvalidOperationException("Original body displaced the editable body instead of scrolling.");
            view.BodyEditor.BringIntoView(); view.BodyEditor.Focus();
            view.BodyEditor.Text = "{\"name\":\"second edit\"}";
            await dialog.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            if (selected.Body != view.BodyEditor.Text || selected.OriginalBody != "{\"name\":\"original\"}" ||
                view.BodyEditor.IsReadOnly)
                throw new InvalidOperationException("Body could not be re-edited or baseline was changed.");
            // Maps the editor's top-left corner into scroll-viewer coordinates; it counts as
            // reachable only if some part lies inside the viewport. For example, a 200-pixel
            // viewer with the editor's top at 250 fails.
            Point bodyTop = view.BodyEditor.TransformToAncestor(view.BodyScroll).Transform(new Point());
            if (bodyTop.Y >= view.BodyScroll.ActualHeight || bodyTop.Y + view.BodyEditor.ActualHeight <= 0)
                throw new InvalidOperationException("Body editor cannot be scrolled into view.");
            // Renders at 96 DPI with the window size truncated to whole pixels, and appends a
            // suffix to the given path, so "out.png" becomes "out.png.body-editor.png".
            var image = new RenderTargetBitmap((int)dialog.ActualWidth, (int)dialog.ActualHeight, 96, 96,
                PixelFormats.Pbgra32);
            image.Render(dialog);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using FileStream output = File.Create(screenshot + ".body-editor.png");
            encoder.Save(output);
        }
        finally
        {
            dialog.Close();
        }
    }
}
