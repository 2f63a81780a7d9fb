/*
 * Contains a browser-persistence check and a database connection dialog. The check runs as
 * separate process launches with the mode "seed", "verify" or "cleared". Seed stores an identity
 * secret and browser storage, verify confirms both survived and then clears them, and cleared
 * confirms they are gone. Each run opens the sign-in window on a loopback page, polls until the
 * page loads, and waits for the browser process to exit. The dialog keeps its state in three
 * fields and rebuilds its whole UI through Render whenever the provider, the file or the template
 * changes.
 */
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace E2ETester.Desktop;

/// <summary>Proves one profile directory survives a real (such as Desktop rebuild) process restart.</summary>
internal static class BrowserPersistenceSmoke
{
    /// <summary>Runs one disposable WebView phase and exits cleanly after Edge releases files.</summary>
    public static async Task RunAsync(Window owner, string[] args)
    {
        // The mode chooses the phase. Any value other than the three known modes gets past the
        // identity check only with an empty secret, and is then rejected once the page has loaded.
        string mode = Arg("--browser-persistence");
        string url = Arg("--browser-test-url");
        // The Uri constructor throws on a malformed value; only a loopback host passes.
        if (!new Uri(url).IsLoopback)
            throw new InvalidOperationException("Persistence smoke requires loopback.");
        string root = Arg("--browser-test-data");
        string versionFolder = Path.Combine(root, "session-test");

        // Each mode gets its own data folder under session-test, and session-test itself is passed
        // as the second argument.
        using var model = new MainViewModel(Path.Combine(versionFolder, mode), versionFolder);
        model.LoadNewSuite();
        // Seed sets a canary secret, sends once, and then calls ChangeIdentityAsync with the alias
        // "persistent-user", which the later phases look up.
        if (mode == "seed")
        {
            model.SelectedIdentity!.Secret = "cross-process-token-canary";
            await model.Send.RunAsync();
            await model.ChangeIdentityAsync(
                model.SelectedIdentity,
                "persistent-user", null, false);
        }
        else
        {
            IdentityEditor identity = model.Identities.Single(i => i.Alias == "persistent-user");
            // Verify expects profile key "cloud-user" and the canary secret. Cleared expects an
            // empty secret, because verify ends by calling ChangeIdentityAsync with true as its
            // last argument.
            if (identity.BrowserProfileKey != "cloud-user"
                || identity.Secret != (mode == "verify"
                    ? "cross-process-token-canary" : ""))
                throw new InvalidOperationException("Protected identity did not survive process/executable changes or token clearing.");
            if (mode == "verify")
                await model.ChangeIdentityAsync(identity, null, null, true);
        }

        SwaggerLoginWindow login = new(url, _ => { }, "restart-test", root)
        { Owner = owner, ShowInTaskbar = false };
        // RunContinuationsAsynchronously keeps the code after the final await from running inline
        // inside the browser's exit event handler.
        var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            login.Show();
            // WaitAsync throws TimeoutException if the sign-in window's browser is not ready
            // within 30 seconds.
            await login.Ready.Task.WaitAsync(TimeSpan.FromSeconds(30));
            CoreWebView2 core = login.Browser.CoreWebView2;
            // Subscribed before the window closes, so the exit that follows Close is not missed.
            core.Environment.BrowserProcessExited += (_, _) => exited.TrySetResult();
            // Polls up to 100 times at 100 ms, about 10 seconds. ExecuteScriptAsync returns JSON,
            // so a true result arrives as the string "true".
            for (int i = 0; i < 100; i++)
            {
                if (await core.ExecuteScriptAsync(
                    "document.readyState==='complete' && !!window.testPage") == "true") break;
                await Task.Delay(100);
            }
            // The loop can end without a break, so the page flag is checked once more here.
            if (await core.ExecuteScriptAsync("!!window.testPage") != "true")
                throw new InvalidOperationException("Restart test page did not load.");
            // The profile must be persistent, not InPrivate, and must keep the password autosave
            // prompt enabled.
            if (!core.Settings.IsPasswordAutosaveEnabled || core.Profile.IsInPrivateModeEnabled)
                throw new InvalidOperationException("Persistent profile/password prompt settings incorrect.");

            if (mode == "seed")
            {
                // This marker, together with the page's cookie flag, is what verify later expects
                // to survive.
                await core.ExecuteScriptAsync("localStorage.setItem('restart-proof','saved')");
            }
            else if (mode == "verify")
            {
                bool proof = await core.ExecuteScriptAsync(
                    "window.cookieReceived && localStorage.getItem('restart-proof')==='saved'") == "true";
                if (!proof)
                    throw new InvalidOperationException("HTTP-only cookie or local storage lost across process restart.");
                // Clearing all profile data after the proof sets up the state that the "cleared"
                // run checks.
                await core.Profile.ClearBrowsingDataAsync(
                    CoreWebView2BrowsingDataKinds.AllProfile);
            }
            else if (mode == "cleared")
            {
                if (await core.ExecuteScriptAsync(
                    "!window.cookieReceived && localStorage.getItem('restart-proof')===null") != "true")
                    throw new InvalidOperationException("Cleared sign-in data survived restart.");
            }
            else
            {
                throw new InvalidOperationException("Unknown persistence smoke mode.");
            }
        }
        finally
        {
            login.Close();
        }
        // Waits up to 20 seconds after closing for the browser process to exit, and throws
        // TimeoutException if it does not.
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(20));

        // Each option must appear exactly once as name=value, or Single throws;
        // "--browser-persistence=seed" yields "seed".
        string Arg(string name) => args.Single(a => a.StartsWith(name + "=")).Substring(name.Length + 1);
    }
}

/// <summary>Connects supported databases to immutable database-test packages.</summary>
public sealed class ConnectionSetupWindow : Window
{
    /// <summary>
    /// Bound as DataContext. It is replaced wholesale by the edit constructor and by template
    /// import.
    /// </summary>
    private E2ETester.Infrastructure.DatabaseConnectionDetails details;
    /// <summary>
    /// Kept outside details and fed to PasswordBox by hand, because PasswordBox cannot be bound.
    /// Template export writes details without it.
    /// </summary>
    private string savedPassword = "";
    /// <summary>
    /// Toggled by the remember checkbox's Click handler, not by a binding.
    /// </summary>
    private bool rememberLocally;

    /// <summary>Empty connection-setup window.</summary>
    public ConnectionSetupWindow(string alias, Core.DatabaseProvider provider)
    {
        details = new E2ETester.Infrastructure.DatabaseConnectionDetails
            { Alias = alias, Provider = provider };
        Title = "Connect to a database";
        Width = 540; Height = 700; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Render();
    }

    /// <summary>Edits a non-secret connection; the password field starts blank.</summary>
    public ConnectionSetupWindow(ConnectionEditor connection)
        : this(connection.Alias, connection.Provider)
    {
        // The chained constructor has already rendered once. After setting original and loading
        // the parsed details and password, this renders again so the title, button label and
        // read-only alias match edit mode.
        original = connection; rememberLocally = connection.RememberLocally;
        var (parsed, password) =
            E2ETester.Infrastructure.DatabaseConnectionDetails.Read(connection.Profile);
        details = parsed; savedPassword = password;
        Title = "Edit database connection"; Render();
    }

    private readonly ConnectionEditor? original;

    /// <summary>Completed, unvalidated connection selected by the administrator.</summary>
    public ConnectionEditor? Connection { get; private set; }
    /// <summary>Optional complete editor validation; failures remain in setup.</summary>
    public Func<ConnectionEditor, string?>? ValidateConnection { get; set; }

    /// <summary>
    /// Each call builds a new panel and new handlers and re-points DataContext, so bindings follow
    /// whichever details object is current.
    /// </summary>
    private void Render()
    {
        DataContext = details;
        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new System.Windows.Controls.TextBlock
            { Text = "Database connection", FontSize = 24, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Enter the details provided by your administrator, or import a connection template. Passwords stay on this computer.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 16)
        });
        var type = new System.Windows.Controls.ComboBox
        {
            ItemsSource = Enum.GetValues<Core.DatabaseProvider>(),
            SelectedItem = details.Provider
        };
        panel.Children.Add(type);
        // SelectedItem is set before this handler is attached, so only a real change of provider
        // rebuilds the form with that provider's fields.
        type.SelectionChanged += (_, _) =>
        {
            if (type.SelectedItem is Core.DatabaseProvider value && value != details.Provider)
            { details.Provider = value; Render(); }
        };
        Field("Connection name (matches the package)", nameof(details.Alias));
        // Created on every render but added only for non-SQLite providers. Starting from
        // savedPassword keeps typed text across rebuilds.
        var password = new System.Windows.Controls.PasswordBox { Password = savedPassword };
        password.PasswordChanged += (_, _) => savedPassword = password.Password;
        if (details.Provider != Core.DatabaseProvider.Sqlite)
        {
            Field("Server", nameof(details.Host));
            // Binds to the integer Port, so text that does not convert fails the binding and
            // leaves the previous value in place.
            Field("Port (0 = default)", nameof(details.Port));
            Field("Database name", nameof(details.Database));
            Field("Username", nameof(details.Username));
            if (details.Provider == Core.DatabaseProvider.MySql)
            {
                panel.Children.Add(new System.Windows.Controls.TextBlock
                    { Text = "TLS / SSL mode (MySQL and MariaDB)", Margin = new Thickness(0, 10, 0, 4) });
                var tls = new System.Windows.Controls.ComboBox
                    { ItemsSource = Enum.GetValues<MySqlConnector.MySqlSslMode>() };
                tls.SetBinding(System.Windows.Controls.ComboBox.SelectedItemProperty,
                    new System.Windows.Data.Binding(nameof(details.MySqlTlsMode)) { Mode = System.Windows.Data.BindingMode.TwoWay });
                panel.Children.Add(tls);
                panel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Required needs server TLS support. Preferred can fall back to an unencrypted connection; None disables encryption. Match your administrator's settings.",
                    TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 6, 0, 0)
                });
            }
            var windows = new System.Windows.Controls.CheckBox
            {
                Content = "Windows authentication (SQL Server)",
                Margin = new Thickness(0, 10, 0, 0)
            };
            windows.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, nameof(details.WindowsAuthentication));
            // The checkbox is bound on every render but shown only for SQL Server.
            if (details.Provider == Core.DatabaseProvider.SqlServer) panel.Children.Add(windows);
            panel.Children.Add(new System.Windows.Controls.TextBlock
                { Text = "Password", Margin = new Thickness(0, 10, 0, 4) });
            panel.Children.Add(password);
        }
        if (details.Provider == Core.DatabaseProvider.Sqlite)
        {
            Field("SQLite file", nameof(details.File));
            var browse = new System.Windows.Controls.Button
                { Content = "Choose SQLite file…", Margin = new Thickness(0, 8, 0, 8) };
            browse.Click += (_, _) =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                    { Filter = "SQLite files|*.db;*.sqlite;*.sqlite3|All files|*.*" };
                // Rendering again rebuilds the File box from details with the chosen path.
                if (dialog.ShowDialog() == true) { details.File = dialog.FileName; details.Provider = Core.DatabaseProvider.Sqlite; Render(); }
            };
            panel.Children.Add(browse);
        }
        var read = new System.Windows.Controls.CheckBox
        {
            Content = "Read-only account (optional; disables preparation)",
            Margin = new Thickness(0, 8, 0, 8)
        };
        read.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
            nameof(details.ReadOnlyAccount));
        panel.Children.Add(read);
        var remember = new System.Windows.Controls.CheckBox
        {
            Content = "Remember connection and credentials for my Windows user",
            IsChecked = rememberLocally,
            Margin = new Thickness(0, 8, 0, 8)
        };
        remember.Click += (_, _) => rememberLocally = remember.IsChecked == true;
        panel.Children.Add(remember);
        var message = new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap };
        var buttons = new System.Windows.Controls.WrapPanel();
        // Adds a button to the row and traps the listed exception types. An InvalidDataException
        // shows its own message, the others show a generic one, and any other exception type
        // propagates.
        System.Windows.Controls.Button Action(string title, Action action)
        {
            var button = new System.Windows.Controls.Button
            {
                Content = title,
                Margin = new Thickness(0, 6, 6, 0)
            };
            button.Click += (_, _) =>
            {
                // Only file, data, argument, JSON and state errors are shown in the window;
                // anything else still propagates.
                try { action(); }
                catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException
                    or System.Text.Json.JsonException or InvalidOperationException)
                {
                    message.Text = "Check the connection fields or template. " +
                        (ex is InvalidDataException ? ex.Message : "The operation could not be completed.");
                }
            };
            buttons.Children.Add(button);
            return button;
        }
        Action("Import template…", () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Connection template|*.json" };
            if (dialog.ShowDialog() == true)
            {
                // Importing replaces every field and clears the password, so a template never
                // brings a secret with it.
                details = E2ETester.Application.PackageJson.Read<E2ETester.Infrastructure.DatabaseConnectionDetails>(
                    File.ReadAllText(dialog.FileName));
                savedPassword = ""; Render();
            }
        });
        Action("Export template…", () =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Connection template|*.json",
                FileName = "database-connection.json"
            };
            if (dialog.ShowDialog() == true)
                File.WriteAllText(dialog.FileName,
                    E2ETester.Application.PackageJson.Write(details));
        });
        Action(original is null ? "Use connection" : "Save changes", () =>
        {
            // When editing with an unchanged provider, the original connection string goes to
            // Build together with the password. A new connection or a switched provider passes
            // null.
            var editor = new ConnectionEditor
            {
                RememberLocally = rememberLocally,
                Alias = details.Alias.Trim(),
                Provider = details.Provider,
                ConnectionString = details.Build(savedPassword,
                    original?.Provider == details.Provider ? original.ConnectionString : null),
                ReadOnlyCredentialsConfirmed = details.ReadOnlyAccount
            };
            // A validator error keeps the window open with the message shown. With no validator,
            // any editor is accepted and DialogResult closes the window.
            string? error = ValidateConnection?.Invoke(editor);
            if (error is not null) { message.Text = error; return; }
            Connection = editor; DialogResult = true;
        }).Style = (Style)FindResource("Primary");
        var cancel = new System.Windows.Controls.Button
            { Content = "Cancel", IsCancel = true, Margin = new Thickness(0, 6, 6, 0) };
        buttons.Children.Add(cancel); panel.Children.Add(buttons); panel.Children.Add(message);
        Content = new System.Windows.Controls.ScrollViewer
            { Content = panel, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };

        void Field(string label, string property)
        {
            panel.Children.Add(new System.Windows.Controls.TextBlock
                { Text = label, Margin = new Thickness(0, 10, 0, 4) });
            // When editing, the alias box is read-only. Binding on PropertyChanged writes each
            // keystroke straight into details, so rebuilds and exports see the latest text.
            var box = new System.Windows.Controls.TextBox { IsReadOnly = original is not null && property == nameof(details.Alias) };
            box.SetBinding(System.Windows.Controls.TextBox.TextProperty,
                new System.Windows.Data.Binding(property)
                { Mode = System.Windows.Data.BindingMode.TwoWay,
                  UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            panel.Children.Add(box);
        }
    }
}
