/*
 * Turns an OpenAPI specification given as JSON or YAML into JSON text, and bundles its external
 * references into one document. Normalize limits size, node count and nesting before converting
 * YAML. Bundle normalizes the root and each supplied document, then rewrites every $ref so that it
 * points under an x-e2e-imports section of the root. Documents are only ever taken from the
 * dictionary the caller passes in.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.RepresentationModel;

namespace E2ETester.Application;

public static class SpecificationDocument
{
    public static string Normalize(string text)
    {
        if (text.Length > 5_000_000) throw new InvalidDataException("Specification exceeds 5 MB.");
        // Text that starts with '{' after leading whitespace is treated as JSON, and only its root
        // element's text is returned.
        if (text.TrimStart().StartsWith('{'))
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.GetRawText();
        }
        // A first pass over the raw parser events enforces the node and depth limits before the
        // full YAML model is loaded.
        var parser = new Parser(new StringReader(text));
        int depth = 0, nodes = 0;
        while (parser.MoveNext())
        {
            if (++nodes > 200_000) throw new InvalidDataException("YAML document has too many nodes.");
            if (parser.Current is MappingStart or SequenceStart) depth++;
            if (parser.Current is MappingEnd or SequenceEnd) depth--;
            if (depth > 64) throw new InvalidDataException("YAML nesting exceeds 64 levels.");
        }
        var stream = new YamlStream();
        stream.Load(new StringReader(text));
        if (stream.Documents.Count != 1) throw new InvalidDataException("Use one YAML document.");
        var counter = 0;
        // The counter is shared across the whole conversion, so an alias that repeats a large
        // subtree counts every time it is expanded.
        JsonNode Convert(YamlNode node, int depth)
        {
            if (++counter > 100_000 || depth > 64) throw new InvalidDataException("YAML nesting or expansion limit exceeded.");
            if (node is YamlMappingNode mapping)
            {
                var result = new JsonObject();
                foreach (var child in mapping.Children)
                {
                    // A null or non-scalar key, such as a mapping used as a key, is rejected
                    // because JSON keys must be strings.
                    if (child.Key is not YamlScalarNode { Value: not null } key)
                        throw new InvalidDataException("YAML keys must be strings.");
                    result.Add(key.Value!, Convert(child.Value, depth + 1));
                }
                return result;
            }
            if (node is YamlSequenceNode sequence)
                return new JsonArray(sequence.Children.Select(n => Convert(n, depth + 1)).ToArray());
            var scalar = (YamlScalarNode)node;
            var value = scalar.Value ?? "";
            // Only plain scalars not explicitly tagged as strings are typed; a quoted "true" or
            // "42" stays a string.
            if (scalar.Style == ScalarStyle.Plain && scalar.Tag.ToString() != "tag:yaml.org,2002:str")
            {
                if (value is "" or "~" or "null" or "Null" or "NULL") return null;
                if (bool.TryParse(value, out var flag)) return flag;
                // bool.TryParse ignores case, and Float style with the invariant culture accepts
                // exponents, so 1e3 becomes 1000 while yes or 0x1F stay strings.
                if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return number;
            }
            return value;
        }
        // YAML alias scalars are independent JsonNode instances.
        return (Convert(stream.Documents[0].RootNode, 0) ?? throw new InvalidDataException("The YAML document is empty.")).ToJsonString();
    }

    /// <summary>
    /// The root must be a JSON object. Each supplied document receives an id doc0, doc1 and so on,
    /// in the order it is first referenced.
    /// </summary>
    public static string Bundle(string text, IReadOnlyDictionary<string, string>? documents = null)
    {
        var root = JsonNode.Parse(Normalize(text))!.AsObject();
        var refs = new JsonObject();
        var imported = new Dictionary<string, string>();
        var expanded = 0;
        void Expand(JsonNode node, string source, int depth)
        {
            if (++expanded > 100_000 || depth > 64)
                throw new InvalidDataException("Reference expansion limit exceeded.");
            if (node is JsonObject obj)
            {
                // A $ref whose value is not a string is left unchanged, though its children are
                // still walked.
                if (obj["$ref"] is JsonValue pointer && pointer.TryGetValue<string>(out var value))
                {
                    // Only the first '#' splits the reference, so the file part is pieces[0] and
                    // any fragment is pieces[1].
                    var pieces = value.Split('#', 2);
                    var target = pieces[0];
                    if (pieces.Length == 2 && pieces[1].Length > 0 && !pieces[1].StartsWith('/'))
                        throw new InvalidDataException("OpenAPI references must use JSON Pointer fragments.");
                    if (target.Length > 0)
                    {
                        // Relative targets resolve against the referring document's key; for
                        // example, source schemas/a.yaml with target b.yaml gives the key
                        // schemas/b.yaml.
                        var key = source.Length == 0 ? target : Uri.UnescapeDataString(new Uri(new Uri("https://bundle.invalid/" + source), target).AbsolutePath.TrimStart('/'));
                        // A supplied key may be a deliberate opaque/non-path identifier.
                        // This API intentionally provides no HTTP, filesystem, or URI resolution.
                        if (Uri.TryCreate(target, UriKind.Absolute, out _) || key.Contains("..") || documents is null ||
                            !documents.TryGetValue(key, out var content))
                            throw new InvalidDataException($"Reference '{key}' needs an explicitly supplied local document. Remote references are not fetched.");
                        // The key is recorded before its document is expanded, so a cycle finds it
                        // already imported and stops.
                        if (!imported.ContainsKey(key))
                        {
                            // The check runs before an id is assigned, so doc0 through doc31 are
                            // the only ids ever used.
                            if (imported.Count >= 32) throw new InvalidDataException("At most 32 reference documents are supported.");
                            var id = "doc" + imported.Count;
                            imported[key] = id;
                            var parsed = JsonNode.Parse(Normalize(content))!;
                            refs[id] = parsed;
                            Expand(parsed, key, depth + 1);
                        }
                        // The original fragment is kept, so b.yaml#/components/x becomes
                        // #/x-e2e-imports/doc0/components/x.
                        obj["$ref"] = "#/x-e2e-imports/" + imported[key] + (pieces.Length == 2 ? pieces[1] : "");
                    }
                    else if (source.Length > 0)
                        obj["$ref"] = "#/x-e2e-imports/" + imported[source] + (pieces.Length == 2 ? pieces[1] : "");
                }
                // Each property value is walked one level deeper, including a $ref that has just
                // been rewritten.
                foreach (var child in obj.ToArray()) Expand(child.Value!, source, depth + 1);
            }
            else if (node is JsonArray array)
                foreach (var child in array) Expand(child!, source, depth + 1);
        }
        Expand(root, "", 0);
        // The imports section is added only when at least one external document was referenced.
        if (refs.Count > 0) root.Add("x-e2e-imports", refs);
        var bundled = root.ToJsonString();
        // The bundled output is checked again because imported documents can push it past the
        // input limit.
        if (bundled.Length > 5_000_000) throw new InvalidDataException("Bundled specification exceeds 5 MB.");
        return bundled;
    }
}
