namespace E2ETester.Desktop;

/// <summary>Version and credits, the licence, and the third-party notices.</summary>
public sealed class AboutWindow : Window
{
    public AboutWindow()
    {
        Title = "About " + AppInfo.Name;
        Width = 760; Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        TextBox Text(string text) => new() { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 12, 0, 0) };
        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = "About", Content = Text(AppInfo.Details) });
        tabs.Items.Add(new TabItem { Header = "License", Content = Text(AppInfo.ReadNotice("LICENSE")) });
        tabs.Items.Add(new TabItem { Header = "Third-party notices", Content = NoticesDocument.Create(AppInfo.ReadNotice("THIRD-PARTY-NOTICES.md")) });
        var close = new Button { Content = "Close", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(12, 2, 12, 2) };
        close.Click += (_, _) => Close();
        var root = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(tabs);
        Content = root;
    }
}
