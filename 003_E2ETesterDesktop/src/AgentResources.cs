using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization.Metadata;
using E2ETester.Application;
using E2ETester.Core;
using Microsoft.Win32;

namespace E2ETester.Desktop;

/// <summary>
/// Help for writing packages with an AI assistant: the prompt, a template, the skill text, the
/// tester setup guide, an example and the package schemas, shown together or exported as a kit.
/// </summary>
public static class AgentResources
{
    static string Read(string name)
    {
        using var reader = new StreamReader(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Agent/" + name, UriKind.Absolute)).Stream);
        return reader.ReadToEnd();
    }

    public static string Template => Read("template.jsee");
    public static string Prompt => Read("prompt.md");
    static readonly string[] SchemaVersions = ["1.8", "1.5", "1.4"];

    /// <summary>
    /// The JSON schema of a package version, generated from the models with the package JSON
    /// policy, so it always matches what the program reads. 1.5 has no guided actions or
    /// preparations; 1.4 has no database checks either.
    /// </summary>
    public static string Schema(string version)
    {
        var options = new JsonSerializerOptions(PackageJson.Options) { TypeInfoResolver = new DefaultJsonTypeInfoResolver() };
        var root = options.GetJsonSchemaAsNode(typeof(TestPackage));
        // The exporter refers back to where a type first appears; every type is written out in
        // full instead, so a version can drop members without breaking a reference.
        JsonNode Resolve(string pointer) => pointer.TrimStart('#').Split('/', StringSplitOptions.RemoveEmptyEntries).Aggregate(root, (node, part) => node[part]!);
        JsonNode? Inline(JsonNode? node) => node switch
        {
            JsonObject o when o["$ref"] is JsonValue pointer => Inline(Resolve(pointer.GetValue<string>())),
            JsonObject o => new JsonObject(o.Select(p => KeyValuePair.Create(p.Key, Inline(p.Value)))),
            JsonArray a => new JsonArray([.. a.Select(Inline)]),
            _ => node?.DeepClone()
        };
        var package = Inline(root)!.AsObject();
        var properties = package["properties"]!.AsObject();
        var cases = properties["cases"]!["items"]!["properties"]!.AsObject();
        if (version != "1.8") { properties.Remove("guidedActions"); cases.Remove("preparation"); }
        if (version == "1.4") cases.Remove("databaseChecks");
        properties["schemaVersion"] = new JsonObject { ["const"] = version };
        var schema = new JsonObject { ["$schema"] = "https://json-schema.org/draft/2020-12/schema", ["title"] = $"E2E Tester test package, schema version {version}" };
        foreach (var (key, value) in package.ToList()) { package.Remove(key); schema[key] = value; }
        return schema.ToJsonString(PackageJson.Options);
    }

    public static void ShowHelp(Window? owner)
    {
        var window = new TextDocumentWindow("AI test authoring",
            [("Prompt", Prompt), ("Template", Template), ("Skill", Read("SKILL.md")), ("Tester setup", Read("tester-setup.md")), ("Example with preparation", Read("prepared-permissions.jsee")),
             .. SchemaVersions.Select(version => ($"Schema {version}", Schema(version)))]) { Owner = owner };
        window.AddAction("Export skill kit…", () =>
        {
            var dialog = new OpenFolderDialog { Title = "Folder for the e2e-tester-author skill" };
            if (dialog.ShowDialog(window) != true) return;
            ExportKit(dialog.FolderName);
            MessageBox.Show(window, "The skill kit was written to " + Path.Combine(dialog.FolderName, "e2e-tester-author") + ".", "AI test authoring");
        });
        window.ShowDialog();
    }

    /// <summary>
    /// Writes the skill folder e2e-tester-author: SKILL.md, the schemas and setup guide under
    /// references, and the example package under assets.
    /// </summary>
    public static void ExportKit(string directory)
    {
        var root = Path.Combine(directory, "e2e-tester-author");
        Directory.CreateDirectory(Path.Combine(root, "references"));
        Directory.CreateDirectory(Path.Combine(root, "assets"));
        File.WriteAllText(Path.Combine(root, "SKILL.md"), Read("SKILL.md"));
        File.WriteAllText(Path.Combine(root, "references", "tester-setup.md"), Read("tester-setup.md"));
        foreach (var version in SchemaVersions) File.WriteAllText(Path.Combine(root, "references", $"test-package.v{version}.schema.json"), Schema(version));
        File.WriteAllText(Path.Combine(root, "assets", "prepared-permissions.jsee"), Read("prepared-permissions.jsee"));
    }
}
