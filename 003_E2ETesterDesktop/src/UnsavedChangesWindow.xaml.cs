using System.Windows;

namespace E2ETester.Desktop;

public partial class UnsavedChangesWindow : Window
{
    public ExitChoice Choice { get; private set; }

    public UnsavedChangesWindow() => InitializeComponent();

    /// <summary>
    /// IsCancel also closes the dialog through Escape; the Cancel choice is set here for clicks.
    /// </summary>
    private void Cancel(object sender, RoutedEventArgs e)
    {
        Choice = ExitChoice.Cancel;
        DialogResult = false;
    }

    private void Save(object sender, RoutedEventArgs e)
    {
        Choice = ExitChoice.Save;
        DialogResult = true;
    }

    private void Discard(object sender, RoutedEventArgs e)
    {
        Choice = ExitChoice.WithoutSaving;
        // Closing without saving is still a confirmed result, so DialogResult is true just as for
        // Save.
        DialogResult = true;
    }
}
