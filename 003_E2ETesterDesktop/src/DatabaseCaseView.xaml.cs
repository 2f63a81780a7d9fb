using System.Windows;
using System.Windows.Controls;

namespace E2ETester.Desktop;

/// <summary>Database-case editor complementing the API case editor.</summary>
public partial class DatabaseCaseView : UserControl
{
    /// <summary>
    /// Builds the XAML-defined database editor scroller.
    /// </summary>
    public DatabaseCaseView() => InitializeComponent();
}
