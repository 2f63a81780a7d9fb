using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using E2ETester.Application;
using E2ETester.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace E2ETester.Desktop;

internal static class TesterSetupSmoke
{
    internal static async Task RunAsync(Window owner, string path)
    {
        // Each run gets its own directory under the temp path, so runs never share a database,
        // package or workspace.
        var directory = Path.Combine(Path.GetTempPath(), "E2E-tester-setup", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // Pooling is off so that each connection truly closes its file once disposed, rather than
        // being kept open by the pool.
        var connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(directory, "setup.db"), Pooling = false }.ToString();
        using (var connection = new SqliteConnection(connectionString))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // The account row starts with permissions 31; the preview must report 31 as the
            // original value for restoration.
            command.CommandText = "CREATE TABLE accounts(ID TEXT PRIMARY KEY, permissions INTEGER); INSERT INTO accounts VALUES('tester-b',31)";
            command.ExecuteNonQuery();
        }
        // Choose a fresh, bindable loopback port per run.
        int port;
        // Port 0 lets the OS pick a free loopback port; it is read and then released so the
        // HttpListener below can bind it.
        using (var reservation = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0))
        {
            reservation.Start();
            port = ((System.Net.IPEndPoint)reservation.LocalEndpoint).Port;
            reservation.Stop();
        }
        var baseUrl = $"http://127.0.0.1:{port}";
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add(baseUrl + "/");
        listener.Start();
        // The key comes from the cloud-user identity's userid claim, and the value 4 matches the
        // cloud-reader token's permissions claim.
        var plan = new PreparationPlan
        {
            Provider = DatabaseProvider.Sqlite,
            ConnectionRef = "admin",
            Table = "accounts",
            KeyColumn = "ID",
            KeyJson = "\"{{identity.cloud-user.userid}}\"",
            ValueColumn = "permissions",
            ValueJson = "4",
            RequireFreshLogin = true,
            JwtClaim = "permissions"
        };
        var package = new TestPackage
        {
            SchemaVersion = "1.8",
            BaseUrl = baseUrl,
            Title = "Reusable tester setup",
            Cases = [new TestCase
            {
                Id = "role",
                Title = "Reader with fixtures from group 1",
                Preparation = plan,
                Request = new RequestDefinition { Url = "/read", IdentityRef = "cloud-reader" },
                Assertions = [new Assertion()],
                AppliesWhen = [new IdentityClaimCondition("cloud-user", "groupid", "1", "Fixture group")]
            }]
        };
        var packagePath = Path.Combine(directory, "setup.jsee");
        File.WriteAllText(packagePath, PackageJson.Write(package));
        using var model = new MainViewModel(Path.Combine(directory, "workspace"));
        model.OpenPackageFile(packagePath);
        model.Database.Connections.Add(new ConnectionEditor
        {
            Alias = "admin",
            Provider = DatabaseProvider.Sqlite,
            ConnectionString = connectionString
        });
        // Both tokens name tester-b; they differ only in permissions, 31 against 4.
        model.Identities.Single(i => i.Alias == "cloud-user").Secret = Jwt(31);
        model.Identities.Single(i => i.Alias == "cloud-reader").Secret = Jwt(4);
        var preview = await model.TesterSetupPreviewAsync();
        if (!preview.Contains("tester-b") || !preview.Contains("Original value for restoration: 31")
            || !preview.Contains("CHECK APPLICABILITY"))
            throw new InvalidOperationException("Tester setup preview lost target, original value or applicability warning.");
        // Building the preview must only read; a pending preparation here means the review changed
        // state.
        if (model.HasPendingPreparation)
            throw new InvalidOperationException("Read-only setup review created a preparation.");
        var popup = new TextDocumentWindow("Review tester setup", ("Account and applicability", preview))
        {
            Owner = owner
        };
        popup.Show();
        // Waiting for ApplicationIdle lets the queued layout and render work finish, so
        // ActualWidth and ActualHeight are real before the bitmap is sized.
        await owner.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        popup.UpdateLayout();
        var width = (int)popup.ActualWidth;
        var height = (int)popup.ActualHeight;
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            width,
            height,
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(popup);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using (var image = File.Create(path + ".tester-setup.png"))
            encoder.Save(image);
        popup.Close();

        model.SelectedCase = model.Cases.Single(c => c.Baseline.Id == "role");
        await model.Send.RunAsync();
        // The first send has no override and must stop at the applicability warning before any
        // request goes out.
        if (!model.Message.Contains("may not apply"))
            throw new InvalidOperationException("Mismatched tester was not flagged before execution.");
        model.RunAnyway = true;
        model.RunAnywayConfirmation = () => true;
        // The listener wait is started before the send so the request cannot arrive before
        // anything is listening for it.
        var authenticated = listener.GetContextAsync();
        var executionTask = model.Send.RunAsync();
        // The wait is capped at 10 seconds so a send that never reaches the listener fails the
        // check instead of hanging.
        var context = await authenticated.WaitAsync(TimeSpan.FromSeconds(10));
        context.Response.StatusCode = 200;
        context.Response.ContentLength64 = 0;
        context.Response.Close();
        await executionTask;
        // The empty 200 response meets the status check, so the overridden run passes, and it
        // records an execution.applicability change as its audit trail.
        if (model.SelectedAttempt?.Verdict != Verdict.Pass
            || !model.SelectedAttempt.Changes.Any(c => c.Path == "execution.applicability"))
            throw new InvalidOperationException("Explicit applicability override was blocked or not audited: " + model.Message);

        // Renaming the tester is a reference chain, not just the identity row.
        var source = model.Identities.Single(i => i.Alias == "cloud-user");
        // After the rename, both the preparation key binding and the AppliesWhen condition must
        // point at the new alias.
        await model.ChangeIdentityAsync(source, "tester-source");
        var renamed = model.Cases.Single(c => c.Baseline.Id == "role").Baseline;
        if (IdentityBindings.KeyBinding(renamed.Preparation)?.Alias != "tester-source"
            || renamed.AppliesWhen[0].IdentityRef != "tester-source")
            throw new InvalidOperationException("Renaming source identity left stale tester setup references.");
    }

    /// <summary>
    /// Builds an unsigned token that only has to decode: "e30" is the fixed header segment and
    /// ".test" stands in for a signature. The exp claim is one hour ahead, so the token is valid
    /// during the run.
    /// </summary>
    internal static string Jwt(int permissions)
    {
        // Base64url form: '=' padding trimmed, '+' replaced by '-' and '/' by '_'.
        static string Part(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        return "e30." + Part(JsonSerializer.Serialize(new { userid = "tester-b", permissions, groupid = 24, exp = expires })) + ".test";
    }
}

internal static class TabLayoutSmoke
{
    /// <summary>
    /// Checks in both Normal and Maximized states that the toolbar, request tabs, grids and
    /// evidence tabs keep usable sizes, then saves a screenshot for each state.
    /// </summary>
    internal static async Task RunAsync(Window owner, string screenshot)
    {
        using var model = new MainViewModel(Path.Combine(Path.GetTempPath(), "e2e-tab-layout-" + Guid.NewGuid().ToString("N")));
        model.ShowAdvanced = true;
        model.SelectedCase = model.Cases.First(c => c.IsHttpStep);
        model.SelectedCase.Instructions = string.Join(
            "\n",
            Enumerable.Repeat("Review this request, inspect its response and verify the expected result.", 20));
        model.SelectedCase.Body = "{\"edited\":true}";
        // Adding a row to every editor makes the grids visible, so the size check on line 184 has
        // something to measure.
        model.AddQuery.Execute(null);
        model.AddHeader.Execute(null);
        model.AddCheck.Execute(null);
        model.AddDatabaseCheck.Execute(null);
        var window = new MainWindow(model) { Owner = owner, Width = 1120, Height = 720 };
        // Each layout pass waits for the dispatcher to go idle and then forces layout, so the
        // sizes read afterwards are up to date.
        async Task Layout()
        {
            await window.Dispatcher.InvokeAsync(delegate { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            window.UpdateLayout();
        }
        try
        {
            window.Show();
            foreach (var state in new[] { WindowState.Normal, WindowState.Maximized })
            {
                window.WindowState = state;
                await Layout();
                if (window.BaseUrlPanel.ActualWidth < 180)
                    throw new InvalidOperationException("Toolbar hid the base URL.");
                foreach (TabItem tab in window.RequestTabs.Items)
                {
                    window.RequestTabs.SelectedItem = tab;
                    await Layout();
                    // BringIntoView can scroll the panel, so layout is flushed again before the
                    // sizes are measured.
                    window.RequestTabs.BringIntoView();
                    await Layout();
                    if (window.RequestTabs.ActualHeight < 230 || tab.Content is not FrameworkElement content || content.ActualHeight < 100)
                        throw new InvalidOperationException($"Request tab {tab.Header} collapsed at {state}.");
                    foreach (var grid in Descendants(content).OfType<System.Windows.Controls.DataGrid>())
                        if (grid.IsVisible && grid.ActualHeight < 65)
                            throw new InvalidOperationException($"Grid in {tab.Header} lost its edit area.");
                }
                foreach (TabItem tab in window.EvidenceTabs.Items)
                {
                    window.EvidenceTabs.SelectedItem = tab;
                    await Layout();
                    if (window.EvidenceTabs.ActualHeight < 210)
                        throw new InvalidOperationException($"Evidence tab {tab.Header} collapsed.");
                }
                window.AttemptHistory.IsExpanded = true;
                await Layout();
                // Opening the attempt history must not shrink the response area below the 210
                // minimum.
                if (window.EvidenceTabs.ActualHeight < 210 || window.EvidencePanelScroll.ScrollableHeight < 0)
                    throw new InvalidOperationException("History collapsed the response area.");
                window.AttemptHistory.IsExpanded = false;
                // Fixed tabs are selected so the screenshots of the two states can be compared
                // with each other.
                window.RequestTabs.SelectedIndex = 2;
                window.EvidenceTabs.SelectedIndex = 0;
                await Layout();
                window.RequestTabs.BringIntoView();
                await Layout();
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)window.ActualWidth,
                    (int)window.ActualHeight,
                    96,
                    96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(window);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using var stream = File.Create(screenshot + ".tabs-" + state + ".png");
                encoder.Save(stream);
            }
        }
        finally
        {
            // The window is closed even when a check throws, so a failed run leaves no window
            // open.
            window.Close();
        }
    }

    /// <summary>
    /// Depth-first walk of the visual tree, returning each node before its children. Only realized
    /// visuals appear, which is why layout is flushed before this is called.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (var grandchild in Descendants(child))
                yield return grandchild;
        }
    }
}
