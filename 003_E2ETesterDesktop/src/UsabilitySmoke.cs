/*
 * Smoke test run against an existing MainWindow and model: it checks that a send needing a fixture
 * is refused with guidance, that the cloud sample has no database dependencies, that deleted query
 * parameters and headers stay deleted across saving and restoring a draft, and that tab hover is
 * limited to the header. Each failed expectation throws InvalidOperationException.
 */
using System.Windows.Controls;

namespace E2ETester.Desktop;

internal static class UsabilitySmoke
{
    public static async Task RunAsync(MainWindow window, MainViewModel model)
    {
        await model.LoadDatabaseDemo.RunAsync();
        model.BaseUrl = "https://api.example.test";
        model.SelectedCase.Url = "/whoami";
        await model.Send.RunAsync();
        // The send must be refused: the message must contain "Cloud test" and the run label must
        // still be NEW SESSION, meaning no run was created.
        if (!model.Message.Contains("Cloud test") || model.RunLabel != "NEW SESSION")
        {
            throw new InvalidOperationException("Fixture validation must guide the user before creating a run.");
        }
        await model.LoadCloudSample.RunAsync();
        // The cloud sample must have exactly two cases, no fixture query or database checks, and
        // advanced options hidden.
        if (model.Cases.Count != 2 || model.Cases.Any(c => c.FixtureQueryId.Length > 0 ||
                                                    c.DatabaseChecks.Count > 0) || model.ShowAdvanced)
        {
            throw new InvalidOperationException("Cloud package has unexpected database dependencies.");
        }

        model.AddQuery.Execute(null);
        var query = model.SelectedCase.Query.Single();
        model.RemoveField.Execute(query);
        if (model.SelectedCase.Query.Count != 0) { throw new InvalidOperationException("Cannot delete parameter."); }

        model.AddHeader.Execute(null);
        var header = model.SelectedCase.Headers.Last();
        model.RemoveField.Execute(header);
        if (model.SelectedCase.Headers.Contains(header)) { throw new InvalidOperationException("Cannot delete header."); }

        // FixtureRequired set before the save and restore must survive the round trip, and is
        // reset afterwards.
        model.SelectedCase.FixtureRequired = true;
        await model.SaveDraft.RunAsync();
        await model.RestoreDraft.RunAsync();
        if (!model.SelectedCase.FixtureRequired) { throw new InvalidOperationException("Fixture requirement was lost during recovery."); }
        model.SelectedCase.FixtureRequired = false;
        if (model.SelectedCase.Query.Count != 0 || model.SelectedCase.Headers.Any(h => h.Name == "X-Header"))
        {
            throw new InvalidOperationException("Deleted fields returned after recovery.");
        }

        // Reads the Template setter of the implicit TabItem style; a mouse-over trigger without a
        // source name would react to the whole item, including its content.
        var template = (System.Windows.Controls.ControlTemplate)((System.Windows.Style)window.FindResource(typeof(System.Windows.Controls.TabItem)))
            .Setters.OfType<System.Windows.Setter>()
            .Single(s => s.Property == Control.TemplateProperty).Value;
        if (template.Triggers.OfType<System.Windows.Trigger>().Any(t =>
                t.Property == System.Windows.UIElement.IsMouseOverProperty && string.IsNullOrEmpty(t.SourceName)))
        {
            throw new InvalidOperationException("Tab hover must not include the logical content subtree.");
        }
        // Hover must instead come from a MultiTrigger watching the element named Tab.
        if (!template.Triggers.OfType<System.Windows.MultiTrigger>().Any(t =>
                t.Conditions.Cast<System.Windows.Condition>().Any(c =>
                    c.SourceName == "Tab" && c.Property == System.Windows.UIElement.IsMouseOverProperty)))
        {
            throw new InvalidOperationException("Header-only hover trigger missing.");
        }

        model.SelectedCase = model.Cases[1];
        window.RequestTabs.SelectedIndex = 3;
        // Waiting for ApplicationIdle leaves the window laid out on the fourth tab before
        // returning.
        await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
}
