/*
 * Runs a UI smoke test of the case-preparation flow against a throwaway SQLite database whose
 * accounts row 1 starts with permissions 15. It writes a package whose first case prepares that
 * row to 4, opens it in a real MainWindow, and drives the preparation dialog through the
 * dispatcher. It then checks JWT gating on send, restoration conflicts, restart recovery,
 * connection management and the connection setup window. Private view-model members are reached by
 * reflection. Steps depend on the pending-preparation state left by earlier steps, and any failed
 * check throws InvalidOperationException.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Data.Sqlite;
using E2ETester.Application;
using E2ETester.Core;

namespace E2ETester.Desktop;
internal static class PreparationSmoke
{
    /// <summary>
    /// Must run on the WPF UI thread, since it creates and shows windows; path is a prefix for the
    /// PNG screenshots it writes.
    /// </summary>
    internal static async Task RunAsync(MainWindow owner, string path)
    {
        // The "N" GUID format gives a unique directory name without hyphens, so parallel runs
        // never share a database or workspace.
        string temporaryDirectory = Path.Combine(Path.GetTempPath(), "preparation-ui-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporaryDirectory);
        // The same connection string feeds the app's admin-db alias and this method's own direct
        // checks, so both sides see one file.
        SqliteConnectionStringBuilder databaseBuilder = new();
        databaseBuilder.DataSource = Path.Combine(temporaryDirectory, "test.db");
        string database = databaseBuilder.ToString();
        using (SqliteConnection connection = new(database))
        {
            connection.Open();
            using var createTable = connection.CreateCommand();
            // Seeds permissions 15; the final check after restart expects exactly this value back
            // once preparation is restored.
            createTable.CommandText = "CREATE TABLE accounts(id INTEGER PRIMARY KEY, permissions INTEGER); INSERT INTO accounts VALUES(1,15)";
            createTable.ExecuteNonQuery();
        }

        // The plan targets row key 1, writes 4 into permissions, and requires a fresh login whose
        // permissions claim matches.
        TestPackage package = SuiteDefaults.Create("New API test suite", "https://api.example.test");
        package.SchemaVersion = "1.5";
        package.Cases[0].Preparation = new PreparationPlan
        {
            Title = "Choose test permissions",
            Provider = DatabaseProvider.Sqlite,
            ConnectionRef = "admin-db",
            Table = "accounts",
            KeyJson = "1",
            ValueColumn = "permissions",
            ValueJson = "4",
            RequireFreshLogin = true,
            JwtClaim = "permissions",
            Flags = [new("Read", 4), new("Edit", 8)]
        };
        string packagePath = Path.Combine(temporaryDirectory, "test.jsee");
        // Writing the package to disk makes the model load it through OpenPackageFile, the same
        // route a user's file takes.
        File.WriteAllText(packagePath, PackageJson.Write(package));

        // The reopened model further down uses these same directories, so saved identities and
        // preparation recovery carry across.
        MainViewModel model = new(Path.Combine(temporaryDirectory, "workspace"), Path.Combine(temporaryDirectory, "sessions"));
        var window = new MainWindow(model,
            false, true) { Owner = owner };
        window.Show();
        model.OpenPackageFile(packagePath);
        // The alias must equal the plan's ConnectionRef for preparation to find its database.
        model.Database.Connections.Add(new()
        {
            Alias = "admin-db",
            Provider = DatabaseProvider.Sqlite,
            ConnectionString = database
        });
        // Identity, secret and browser profile are captured so later checks can prove preparation
        // reused them.
        var identity = model.SelectedIdentity!;
        identity.Secret = "previous-ui-token";
        string browserProfile = identity.BrowserProfileKey!;

        // The callback is queued before PrepareCase starts and fires at ApplicationIdle, once the
        // dialog is shown; Single throws if no PreparationWindow, or more than one, is open.
        async Task PrepareThroughDialogAsync()
        {
            // Reset on every call so the second preparation starts from the same stale token as
            // the first.
            identity.Secret = "previous-ui-token";
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                var preparationDialog = System.Windows.Application.Current.Windows.OfType<PreparationWindow>().Single();
                Capture(preparationDialog, path + ".prepare-dialog.png");
                Descendants(preparationDialog).OfType<Button>().Single(b => Equals(b.Content, "Apply preparation")).RaiseEvent(new(Button.ClickEvent));
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            await model.PrepareCase.RunAsync();
        }

        await PrepareThroughDialogAsync();
        if (!model.HasPendingPreparation || model.SelectedIdentity != identity
            || identity.BrowserProfileKey != browserProfile || identity.Secret != "previous-ui-token"
            || model.Identities.Any(i => i.IsSnapshot))
            throw new InvalidOperationException("Preparation must retain the same identity and browser profile without clearing the JWT or creating timestamp identities.");
        var preparedConnection = model.Database.Connections.Single(c => c.Alias == "admin-db");
        model.Database.SelectedConnection = preparedConnection;
        // While a preparation is pending, its connection must be locked against edit and delete.
        if (model.Database.EditConnection.CanExecute(null) || model.Database.DeleteConnection.CanExecute(null))
            throw new InvalidOperationException("Active preparation connection was editable.");
        var editableCase = model.SelectedCase;
        // Calls the private EnsurePreparationScope with a different case selected, then restores
        // the original case before the sends below.
        model.SelectedCase = model.Cases[1];
        typeof(MainViewModel).GetMethod("EnsurePreparationScope",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(model, null);
        model.SelectedCase = editableCase;

        // First run in a fresh log: the old JWT must be rejected.
        var sendRun = typeof(MainViewModel).GetField("run",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        // The private run field is swapped for an empty TestRun to simulate a fresh log, then
        // restored so later sends use the original run.
        object? initialRun = sendRun.GetValue(model);
        sendRun.SetValue(model, new TestRun());
        await model.Send.RunAsync();
        if (!model.Message.Contains("needs a valid JWT"))
            throw new InvalidOperationException("A mismatched JWT was accepted in another run.");
        sendRun.SetValue(model, initialRun);
        // A workspace path with spaces must stay a single --workspace= argument, and true must add
        // --dark as the second.
        var arguments = UpdatesViewModel.RestartArguments(Path.Combine(temporaryDirectory, "workspace with spaces"), true).ToArray();
        if (arguments.Length != 2 || arguments[0] != "--workspace=" + Path.Combine(temporaryDirectory, "workspace with spaces") || arguments[1] != "--dark")
            throw new InvalidOperationException("Update restart lost its workspace.");
        identity.Secret = "previous-ui-token";
        await model.Send.RunAsync();
        // The pre-preparation token must be refused, so no attempt is recorded.
        if (model.SelectedAttempt is not null)
            throw new InvalidOperationException("Old token was accepted after preparation.");
        // Builds an unpadded base64url payload carrying permissions "4", which matches ValueJson
        // and the plan's JwtClaim; the signature segment is fixed text.
        string claim = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"permissions\":\"4\"}")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        identity.Secret = "e30." + claim + ".local-ui-signature";
        await model.Send.RunAsync();
        if (model.SelectedAttempt is null || model.SelectedAttempt.Verdict != Verdict.Pass)
            throw new InvalidOperationException("Fresh-token preparation flow failed: " + model.Message);

        // A third party changes the row. Restoration must be skipped rather than overwritten.
        using (SqliteConnection connection = new(database))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // Setting 7 simulates another writer, so the row no longer holds the prepared value 4
            // and restoring over it would lose that change.
            command.CommandText = "UPDATE accounts SET permissions=7 WHERE id=1";
            command.ExecuteNonQuery();
        }
        bool rejected = false;
        try { await model.PrepareForUpdateAsync(); }
        catch (InvalidOperationException) { rejected = true; }
        // The preflight must throw and leave the preparation pending rather than restore over the
        // conflict.
        if (!rejected || !model.HasPendingPreparation)
            throw new InvalidOperationException("Update preflight accepted a restoration conflict.");

        // A database that cannot expose the restored value is indistinguishable from
        // not having completed restoration; the update preflight must fail closed.
        using (SqliteConnection connection = new(database))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // Putting back the prepared value 4 isolates the unreadable-recovery flag as the only
            // reason for rejection.
            command.CommandText = "UPDATE accounts SET permissions=4 WHERE id=1";
            command.ExecuteNonQuery();
        }
        var recoveryUnreadable = typeof(MainViewModel).GetField("preparationRecoveryUnreadable",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        recoveryUnreadable.SetValue(model, true);
        rejected = false;
        try { await model.PrepareForUpdateAsync(); }
        catch (InvalidOperationException) { rejected = true; }
        finally { recoveryUnreadable.SetValue(model, false); }
        if (!rejected) throw new InvalidOperationException("Update preflight accepted unreadable recovery.");

        // A pending preparation normally retains its freshly proved JWT.
        string replay = identity.Secret;
        // With no conflict and readable recovery, this preflight restores the row and must keep
        // the JWT proved above.
        await model.PrepareForUpdateAsync();
        if (identity.Secret != replay) throw new InvalidOperationException("Restoration invalidated a reusable JWT.");
        if (model.HasPendingPreparation) throw new InvalidOperationException("Restoration was not completed: " + model.Message);
        // Prepares again and closes without restoring, so a pending preparation is left on disk
        // for the reopened model.
        await PrepareThroughDialogAsync();
        window.Close();

        using MainViewModel reopened = new(Path.Combine(temporaryDirectory, "workspace"), Path.Combine(temporaryDirectory, "sessions"));
        reopened.OpenPackageFile(packagePath);
        // Sent before any connection is registered, so the pass depends on the saved identity
        // matching the permission claim.
        await reopened.Send.RunAsync();
        if (reopened.SelectedAttempt is null || reopened.SelectedAttempt.Verdict != Verdict.Pass)
            throw new InvalidOperationException("A reopened package did not reuse its matching saved permission identity: " + reopened.Message);
        reopened.Database.Connections.Add(new()
        {
            Alias = "admin-db",
            Provider = DatabaseProvider.Sqlite,
            ConnectionString = database
        });
        // Recovery becomes visible only after the admin-db alias is registered again in the new
        // model.
        if (!reopened.HasPendingPreparation)
            throw new InvalidOperationException("Preparation recovery did not survive restart.");
        await reopened.RestorePreparation.RunAsync();
        using (SqliteConnection connection = new(database))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT permissions FROM accounts WHERE id=1";
            // SQLite returns INTEGER as long, hence the cast and the 15L comparison.
            if ((long)command.ExecuteScalar()! != 15L)
                throw new InvalidOperationException("Original permissions were not restored after restart.");
        }

        var restored = reopened.Database.Connections.Single(c => c.Alias == "admin-db");
        reopened.Database.SelectedConnection = restored;
        // After restoration the lock is lifted, so edit and delete must both be allowed again.
        if (!reopened.Database.EditConnection.CanExecute(null) || !reopened.Database.DeleteConnection.CanExecute(null))
            throw new InvalidOperationException("Restored profileToEdit cannot be managed.");
        var replacement = new ConnectionEditor
        {
            Alias = restored.Alias,
            Provider = restored.Provider,
            ConnectionString = restored.ConnectionString,
            ReadOnlyCredentialsConfirmed = true
        };
        // ReplaceConnection must swap the entry in and select the replacement instance itself,
        // which ReferenceEquals checks.
        reopened.Database.ReplaceConnection(restored, replacement);
        if (!ReferenceEquals(reopened.Database.SelectedConnection, replacement) || !replacement.ReadOnlyCredentialsConfirmed)
            throw new InvalidOperationException("Connection edit was not applied.");
        reopened.Database.RemoveConnection(replacement);
        // Removing the last connection must clear the selection and disable edit.
        if (reopened.Database.SelectedConnection is not null || reopened.Database.Connections.Count != 0
            || reopened.Database.EditConnection.CanExecute(null))
            throw new InvalidOperationException("Connection deletion left a stale selection.");

        // Prefilled with a MySQL string to check that an existing password reaches the editor's
        // PasswordBox.
        ConnectionSetupWindow editor = new(new ConnectionEditor
        {
            Alias = "fixtures",
            Provider = DatabaseProvider.MySql,
            ConnectionString = "Server=localhost;Database=example;User ID=tester;Password=local-test;SslMode=Required;AllowUserVariables=True"
        })
        { Owner = owner };
        editor.Show();
        // Yielding at ApplicationIdle lets layout and bindings finish before the screenshot and
        // the password read.
        await owner.Dispatcher.InvokeAsync(() => { },
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        Capture(editor, path + ".connection-wizard.png");
        if (Descendants(editor).OfType<PasswordBox>().Single().Password != "local-test")
            throw new InvalidOperationException("Edit connection lost its password.");
        editor.Close();
        // Closing without saving must leave Connection null.
        if (editor.Connection != null) throw new InvalidOperationException("Closing editor without saving applied changes.");
    }
    /// <summary>
    /// Walks the visual tree depth-first, yielding each child before its own descendants; the
    /// sequence is lazy and finds only elements the window has already built.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject parent) {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++) {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }
    private static void Capture(FrameworkElement view, string path) {
        // UpdateLayout refreshes ActualWidth and ActualHeight before they size the bitmap; the
        // fractional part is dropped, at 96 DPI.
        view.UpdateLayout(); var bitmap = new RenderTargetBitmap((int)view.ActualWidth, (int)view.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(view); PngBitmapEncoder encoder = new(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites any screenshot left from an earlier run at the same path.
        using var stream = File.Create(path); encoder.Save(stream);
    }
}
