using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using E2ETester.Core;

namespace E2ETester.Infrastructure;

/// <summary>
/// Turns database cells into JSON evidence within fixed limits. A value over a limit keeps only
/// what fits, followed by a note of what was left out, so a cut value is never taken for the data.
/// </summary>
public static class StructuredValues
{
    public static Dictionary<string, JsonElement> RowToJson(DbDataReader reader, List<DatabaseColumn> columns, int maxRowBytes, int maxCellCharacters, int maxStringBytes, int blobMaxBytes, int maxItems, int maxDepth)
    {
        JsonNode? Text(string text)
        {
            var keep = Math.Min(text.Length, maxCellCharacters);
            // UTF-8 needs at most three bytes per UTF-16 character.
            if (Encoding.UTF8.GetByteCount(text) > maxStringBytes) keep = Math.Min(keep, maxStringBytes / 3);
            if (keep == text.Length) return text;
            if (keep > 0 && char.IsHighSurrogate(text[keep - 1])) keep--;
            return text[..keep] + $" … [{text.Length - keep:N0} more characters left out]";
        }
        bool Fits(JsonNode? node, int depth) => node switch
        {
            JsonObject o => o.Count <= maxItems && depth < maxDepth && o.All(p => Fits(p.Value, depth + 1)),
            JsonArray a => a.Count <= maxItems && depth < maxDepth && a.All(n => Fits(n, depth + 1)),
            _ => true
        };
        JsonNode? Cell(object value, string dataType, int depth) => value switch
        {
            DBNull => null,
            bool flag => flag,
            byte or sbyte or short or ushort or int or uint or long or ulong or decimal => JsonValue.Create(Convert.ToDecimal(value, CultureInfo.InvariantCulture)),
            double or float when double.IsFinite(Convert.ToDouble(value, CultureInfo.InvariantCulture)) => JsonValue.Create(Convert.ToDouble(value, CultureInfo.InvariantCulture)),
            byte[] blob => blob.Length <= blobMaxBytes ? Convert.ToBase64String(blob) : $"[binary value of {blob.Length:N0} bytes left out]",
            // JSON columns become JSON values unless they are malformed or too large to keep whole.
            string json when dataType.Contains("json", StringComparison.OrdinalIgnoreCase) && Parse(json) is var node && node.Parsed && Fits(node.Value, 0) => node.Value,
            string text => Text(text),
            DateTime time => time.ToString("o", CultureInfo.InvariantCulture),
            DateTimeOffset time => time.ToString("o", CultureInfo.InvariantCulture),
            Array items when depth < maxDepth => new JsonArray([.. items.Cast<object?>().Take(maxItems).Select(item => Cell(item ?? DBNull.Value, "", depth + 1)),
                .. items.Length > maxItems ? [JsonValue.Create($"[{items.Length - maxItems:N0} more items left out]")] : Array.Empty<JsonNode?>()]),
            _ => Text(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "")
        };
        var row = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        long bytes = 0;
        for (var i = 0; i < columns.Count; i++)
        {
            var element = JsonSerializer.SerializeToElement(Cell(reader.GetValue(i), columns[i].DataType, 0));
            // Once the row budget is spent, later cells keep only the note.
            bytes += Encoding.UTF8.GetByteCount(element.GetRawText());
            row[columns[i].Name] = bytes <= maxRowBytes ? element : JsonSerializer.SerializeToElement($"[value left out: the row exceeds {maxRowBytes:N0} bytes]");
        }
        return row;
    }

    static (bool Parsed, JsonNode? Value) Parse(string json)
    {
        try { return (true, JsonNode.Parse(json)); }
        catch (JsonException) { return (false, null); }
    }
}
