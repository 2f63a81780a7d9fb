/*
 * Compiles assertion schemas and checks response bodies against them, keeping schemas to 100 KB
 * and local references only. Evaluate builds the schema through Build on every call and then
 * gathers the failures reported at every level of the result tree.
 */
using Json.Schema;
using System.Text.Json;

namespace E2ETester.Application;

public static class SchemaChecks
{
    public static JsonSchema Build(string text)
    {
        // The length limit counts UTF-16 characters, not bytes.
        if (text.Length > 100_000) throw new InvalidDataException("Assertion schema exceeds 100 KB.");
        using var document = JsonDocument.Parse(text);
        // Remote references are rejected before compiling, and the Fetch handler below throws if a
        // lookup is still attempted.
        RejectRemoteReferences(document.RootElement);
        return JsonSchema.FromText(text, new BuildOptions
        {
            SchemaRegistry = new SchemaRegistry { Fetch = (_, _) => throw new InvalidDataException("External schema retrieval is disabled.") }
        });
    }

    public static (bool Passed, string Detail) Evaluate(string schema, string body)
    {
        using var document = JsonDocument.Parse(body);
        // List output produces nested detail results, which Visit walks to gather every failing
        // location.
        var result = Build(schema).Evaluate(document.RootElement, new EvaluationOptions
        {
            OutputFormat = OutputFormat.List
        });
        var errors = new List<string>();
        void Visit(EvaluationResults node)
        {
            if (!node.IsValid && node.Errors is not null)
                foreach (var error in node.Errors)
                    errors.Add($"{node.InstanceLocation} {error.Key}: {error.Value}");
            if (node.Details is not null)
                foreach (var child in node.Details) Visit(child);
        }
        Visit(result);
        // At most 50 error lines are joined into the detail; a passing check returns a fixed
        // message.
        return (result.IsValid, result.IsValid ? "JSON Schema matched" : string.Join("\n", errors.Take(50)));
    }

    /// <summary>
    /// Recurses through every object and array, so a non-local reference nested at any depth is
    /// rejected.
    /// </summary>
    internal static void RejectRemoteReferences(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
            foreach (var property in value.EnumerateObject())
            {
                // Only references beginning with '#' point inside the same schema, so they are
                // allowed.
                if (property.Name is "$ref" or "$dynamicRef" or "$recursiveRef" &&
                    !property.Value.GetString()!.StartsWith('#'))
                    throw new InvalidDataException("Assertion schemas must bundle references locally; network retrieval is disabled.");
                RejectRemoteReferences(property.Value);
            }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var item in value.EnumerateArray()) RejectRemoteReferences(item);
    }
}
