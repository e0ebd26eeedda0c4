// Stand-in for the AutoCAD-side AutoCadDwgExtractor. It reads a stand-in drawing (a .dwg holding
// its layers and entities as JSON, see stubs/README.md) — or, with --reuse-extraction-dir, the
// rows of an earlier extraction — and writes what the AutoCAD extractor writes: manifest.json and
// the category files (entities-common, geometry, annotations, dimensions, dimensional-tolerances,
// roughness, geometric-tolerances, datums, unknown-entities), and the views of the drawing (see
// DrawingViews); each entity it has no reader for is reported on stderr. AutoCAD itself is never
// started.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var options = ToolArgs.Parse(args);
var json = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
try
{
    var drawingPath = Path.GetFullPath(options.Require("drawing-path"));
    var outputDir = Path.GetFullPath(options.Require("output-dir"));
    var maxEntities = int.TryParse(options.Get("max-entities"), out var max) && max > 0 ? max : 100000;
    var reuseDir = options.Get("reuse-extraction-dir");
    Directory.CreateDirectory(outputDir);

    var rows = reuseDir is { Length: > 0 } && reuseDir != "true"
        ? ReuseRows(Path.GetFullPath(reuseDir))
        : DrawingRows.Read(drawingPath).Take(maxEntities).ToList();
    var categories = new Dictionary<string, JsonArray>
    {
        ["entities-common"] = new(), ["geometry"] = new(), ["annotations"] = new(), ["dimensions"] = new(),
        ["dimensional-tolerances"] = new(), ["roughness"] = new(), ["geometric-tolerances"] = new(), ["datums"] = new(), ["unknown-entities"] = new()
    };
    foreach (var row in rows)
    {
        var objectName = (string?)row["object_name"] ?? "";
        categories["entities-common"].Add(DrawingRows.Common(row));
        var category = DrawingRows.IsDimension(objectName) ? "dimensions"
            : DrawingRows.IsGeometry(objectName) ? "geometry"
            : DrawingRows.IsAnnotation(objectName) ? "annotations" : "unknown-entities";
        categories[category].Add(row.DeepClone());
        if (category == "unknown-entities") Console.Error.WriteLine($"unsupported entity {objectName} (handle {(string?)row["handle"]}): kept in unknown-entities");
        if (category == "dimensions" && DimensionalToleranceParser.LooksLikeTolerance((string?)row["text_override"] ?? "", (string?)row["text"] ?? ""))
        {
            categories["dimensional-tolerances"].Add(ToleranceRow(row));
        }
        var text = $"{(string?)row["text"]} {(string?)row["effective_name"]}";
        if (DrawingRows.LooksLikeRoughness(text)) categories["roughness"].Add(row.DeepClone());
        if (DrawingRows.LooksLikeGeometricTolerance(text)) categories["geometric-tolerances"].Add(row.DeepClone());
        if (DrawingRows.LooksLikeDatum(text)) categories["datums"].Add(row.DeepClone());
    }

    var categoryFiles = new JsonArray();
    foreach (var (category, items) in categories)
    {
        var file = category + ".json";
        File.WriteAllText(Path.Combine(outputDir, file), items.ToJsonString(json));
        categoryFiles.Add(new JsonObject
        {
            ["category"] = category,
            ["file"] = file,
            ["full_path"] = Path.Combine(outputDir, file),
            ["item_count"] = items.Count,
            ["exists"] = true
        });
    }

    var manifest = new JsonObject
    {
        ["ok"] = true,
        ["schema"] = "agent4.dwg-draft.extraction.v1",
        ["source"] = "AutoCAD COM external extractor (stand-in)",
        ["prog_id"] = options.Get("prog-id"),
        ["drawing_path"] = drawingPath,
        ["exported_at_utc"] = DateTime.UtcNow,
        ["started_auto_cad"] = false,
        ["model_space_count"] = rows.Count(row => (string?)row["space"] == "ModelSpace"),
        ["paper_space_count"] = rows.Count(row => (string?)row["space"] == "PaperSpace"),
        ["entity_count"] = rows.Count,
        ["type_counts"] = new JsonObject(rows.GroupBy(row => (string?)row["object_name"] ?? "").OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => KeyValuePair.Create(group.Key, (JsonNode?)group.Count()))),
        ["category_files"] = categoryFiles
    };
    File.WriteAllText(Path.Combine(outputDir, "manifest.json"), manifest.ToJsonString(json));
    DrawingViews.Write(rows, outputDir, options.Get("main-view-seed-mode").Trim(), options.Get("main-view-reference-selection"), json);
    Console.WriteLine($"extracted {rows.Count} entities of {drawingPath} to {outputDir}");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine("AutoCadDwgExtractor: " + ex.Message);
    return 1;
}

// The full rows of an earlier extraction, in their original order.
static List<JsonObject> ReuseRows(string dir) =>
    new[] { "geometry.json", "annotations.json", "dimensions.json", "unknown-entities.json" }
        .Select(file => Path.Combine(dir, file))
        .Where(File.Exists)
        .SelectMany(file => JsonNode.Parse(File.ReadAllText(file))!.AsArray().Select(row => row!.AsObject().DeepClone().AsObject()))
        .OrderBy(row => (int)row["index"]!)
        .ToList();

// A dimension row with the tolerance DimensionalToleranceParser reads from its text.
static JsonObject ToleranceRow(JsonObject row)
{
    var text = (string?)row["text"] ?? "";
    var measurement = row["measurement"] is JsonValue value ? (double)value : (double?)null;
    var result = row.DeepClone().AsObject();
    foreach (var (key, value2) in DimensionalToleranceParser.Parse(text, (string?)row["text_override"] ?? "", measurement, (string?)row["object_name"] ?? ""))
    {
        result[key] = JsonSerializer.SerializeToNode(value2);
    }
    result["measurement"] = measurement;
    result["numeric_values"] = new JsonArray(Regex.Matches(text, @"[+-]?\d+(?:\.\d+)?")
        .Select(match => (JsonNode?)double.Parse(match.Value, CultureInfo.InvariantCulture)).ToArray());
    return result;
}
