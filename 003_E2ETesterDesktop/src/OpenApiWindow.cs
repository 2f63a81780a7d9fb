using System.Text.Json;
using E2ETester.Application;
using E2ETester.Core;
using Microsoft.Win32;

namespace E2ETester.Desktop;

/// <summary>
/// Imports into the API workspace: one operation of an OpenAPI 3 or Swagger 2 document (JSON or
/// YAML, with the local files it references), or a Postman v2.1 collection as a package. Nothing is sent.
/// </summary>
public sealed class OpenApiWindow : Window
{
    public ApiOperation? Selected { get; private set; }
    public TestPackage? ImportedPackage { get; private set; }

    public OpenApiWindow(string baseUrl)
    {
        Title = "Import OpenAPI, Swagger or Postman";
        Width = 900; Height = 680;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        List<ApiOperation> operations = [];
        CollectionImport? collection = null;
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8), Text = "Choose a document, or a folder that holds a document and the files it references." };
        var list = new ListBox { DisplayMemberPath = nameof(ApiOperation.Label) };
        var addOne = new Button { Content = "Add selected operation", IsEnabled = false, Margin = new Thickness(0, 0, 8, 0), Style = (Style)FindResource("Primary") };
        var addAll = new Button { Content = "Import all as a package", IsEnabled = false, Margin = new Thickness(0, 0, 8, 0) };
        list.SelectionChanged += (_, _) => addOne.IsEnabled = list.SelectedItem is ApiOperation;

        void Load(string main, IReadOnlyDictionary<string, string>? documents)
        {
            try
            {
                // YAML and JSON are read alike; a Postman export is told apart by its info.schema.
                using var document = JsonDocument.Parse(SpecificationDocument.Normalize(main));
                if (document.RootElement.TryGetProperty("info", out var info) && info.TryGetProperty("schema", out var schema) && schema.GetString()?.Contains("postman", StringComparison.OrdinalIgnoreCase) == true)
                {
                    collection = PostmanImport.Parse(main, baseUrl); operations = [];
                    status.Text = $"Postman collection with {collection.Package.Cases.Count} requests." + string.Concat(collection.Warnings.Select(w => "\n· " + w));
                }
                else
                {
                    collection = null; operations = OpenApiImport.Parse(main, baseUrl, documents);
                    status.Text = $"{operations.Count} operations. Review every value before sending.";
                }
                list.ItemsSource = operations;
                addAll.IsEnabled = collection is not null;
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or InvalidOperationException or KeyNotFoundException or IOException or YamlDotNet.Core.YamlException)
            {
                collection = null; operations = []; list.ItemsSource = null; addAll.IsEnabled = false;
                status.Text = "The document could not be imported: " + ex.Message;
            }
        }

        var openFile = new Button { Content = "Open document…", Margin = new Thickness(0, 0, 8, 0) };
        openFile.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog { Filter = "OpenAPI, Swagger or Postman|*.json;*.yaml;*.yml|All files|*.*" };
            if (dialog.ShowDialog(this) == true) Load(File.ReadAllText(dialog.FileName), null);
        };
        var openFolder = new Button { Content = "Open folder…", Margin = new Thickness(0, 0, 8, 0) };
        openFolder.Click += (_, _) =>
        {
            var dialog = new OpenFolderDialog { Title = "Folder with the API document and the files it references" };
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                var documents = ImportFiles.References(dialog.FolderName);
                // The main document is the one with an openapi or swagger version at its root.
                var main = documents.Values.FirstOrDefault(text => { try { using var d = JsonDocument.Parse(SpecificationDocument.Normalize(text)); return d.RootElement.ValueKind == JsonValueKind.Object && (d.RootElement.TryGetProperty("openapi", out _) || d.RootElement.TryGetProperty("swagger", out _)); } catch (Exception ex) when (ex is JsonException or InvalidDataException or YamlDotNet.Core.YamlException) { return false; } });
                if (main is null) status.Text = "The folder holds no OpenAPI or Swagger document.";
                else Load(main, documents);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { status.Text = ex.Message; }
        };
        addOne.Click += (_, _) => { Selected = list.SelectedItem as ApiOperation; DialogResult = Selected is not null; };
        addAll.Click += (_, _) =>
        {
            try
            {
                var package = collection!.Package;
                PackageJson.Validate(package);
                ImportedPackage = package; DialogResult = true;
            }
            catch (Exception ex) when (ex is InvalidDataException or FormatException) { status.Text = ex.Message; }
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        var top = new WrapPanel();
        top.Children.Add(openFile); top.Children.Add(openFolder);
        var bottom = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        bottom.Children.Add(addOne); bottom.Children.Add(addAll); bottom.Children.Add(cancel);
        var root = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(status, Dock.Top); DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(top); root.Children.Add(status); root.Children.Add(bottom); root.Children.Add(list);
        Content = root;
    }
}
