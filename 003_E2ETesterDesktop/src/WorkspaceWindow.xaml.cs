/*
 * Declares the choices offered on exit, and a window that only loads its markup.
 */
using System.Windows;

namespace E2ETester.Desktop;

public enum ExitChoice { Cancel, Save, WithoutSaving }

public partial class WorkspaceWindow : Window
{
    public WorkspaceWindow() { InitializeComponent(); }
}
