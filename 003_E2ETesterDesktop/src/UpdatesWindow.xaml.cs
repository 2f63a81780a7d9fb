/*
 * Hosts the update settings on an UpdatesViewModel: a stored feed is loaded when the window opens,
 * and closing is refused while the model is busy.
 */
using System.Windows;

namespace E2ETester.Desktop;

public partial class UpdatesWindow : Window
{
    public UpdatesWindow(UpdatesViewModel model)
    {
        InitializeComponent();
        DataContext = model;
        Loaded += async (_, _) =>
        {
            if (!string.IsNullOrWhiteSpace(model.Source))
            {
                await model.RefreshVersions.RunAsync();
            }
        };
        Closing += (_, e) => { if (model.Busy) { e.Cancel = true; } };
    }
}
