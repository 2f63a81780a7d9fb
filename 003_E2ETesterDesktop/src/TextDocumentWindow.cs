using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace E2ETester.Desktop;

public sealed class TextDocumentWindow : Window
{
    private readonly StackPanel actions;
    /// <summary>
    /// Inserting at index 0 puts added buttons to the left of Copy and Close; each later call
    /// places its button leftmost.
    /// </summary>
    public void AddAction(string label, Action action)
    {
        var button = new Button { Content = label, Margin = new Thickness(8) };
        button.Click += delegate { action(); };
        actions.Children.Insert(0, button);
    }
    public TextDocumentWindow(string title, params (string Tab, string Text)[] documents)
    {
        Title = title;
        Width = 1000;
        Height = 740;
        MinWidth = 620;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The actions panel is added first and docked to the bottom; the tabs, added last, fill
        // the remaining space as the DockPanel's last child.
        var grid = new DockPanel { Margin = new Thickness(20) };
        var tabs = new TabControl();
        actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var copy = new Button { Content = "Copy entire tab", Margin = new Thickness(8) };
        copy.Click += delegate
        {
            // Only TextBox tabs are copied; if no tab is selected, nothing is copied.
            if (tabs.SelectedItem is TabItem { Content: TextBox { Text: var text } })
                System.Windows.Clipboard.SetText(text);
        };
        var close = new Button { Content = "Close", Margin = new Thickness(8) };
        close.Click += delegate { Close(); };
        actions.Children.Add(copy);
        actions.Children.Add(close);
        DockPanel.SetDock(actions, System.Windows.Controls.Dock.Bottom);
        grid.Children.Add(actions);
        // With no documents the tab control stays empty, and SelectedIndex 0 then selects nothing.
        foreach (var document in documents)
            tabs.Items.Add(new TabItem
            {
                Header = document.Tab,
                Content = new TextBox
                {
                    Text = document.Text,
                    IsReadOnly = true,
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Top,
                    FontSize = 14,
                    AcceptsReturn = true,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    FontFamily = new FontFamily("Consolas"),
                    Margin = new Thickness(0, 12, 0, 0)
                }
            });
        tabs.SelectedIndex = 0;
        grid.Children.Add(tabs);
        Content = grid;
    }
}
