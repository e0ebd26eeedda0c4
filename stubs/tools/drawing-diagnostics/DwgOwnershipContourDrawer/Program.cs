// Stand-in for the AutoCAD-side DwgOwnershipContourDrawer: colours every entity of the source
// stand-in DWG that lies in one of the views by the component the nearest hovered grid point
// belongs to, and writes the coloured drawing, a report and a colour legend.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var options = ToolArgs.Parse(args);
try
{
    var samples = File.ReadLines(options.Require("input-jsonl"))
        .Select(line => JsonNode.Parse(line)!)
        .Where(node => (bool?)node["Hit"] == true)
        .Select(node => (X: (double)node["SheetXMm"]!, Y: (double)node["SheetYMm"]!, Name: OwnerName((string?)node["Ownership"]?["EntityComponent"] ?? "")))
        .ToList();
    var views = options.All("view-bounds-mm").Select(value => value.Split(',').Select(part => double.Parse(part, CultureInfo.InvariantCulture)).ToArray()).ToList();
    var sourcePath = Path.GetFullPath(options.Require("source-dwg"));
    var drawing = JsonNode.Parse(File.ReadAllText(sourcePath))!.AsObject();
    var rows = DrawingRows.Read(sourcePath);
    var colors = samples.Select(sample => sample.Name).Distinct().Select((name, i) => (name, color: i % 7 + 1)).ToDictionary(item => item.name, item => item.color);
    var entityCounts = new Dictionary<string, int>();
    var entities = drawing["entities"]!.AsArray();
    for (var i = 0; i < entities.Count; i++)
    {
        if (rows[i]["bbox"] is not JsonObject box) continue;
        var (cx, cy) = (((double)box["min_x"]! + (double)box["max_x"]!) / 2, ((double)box["min_y"]! + (double)box["max_y"]!) / 2);
        if (!views.Any(v => cx >= v[0] && cx <= v[2] && cy >= v[1] && cy <= v[3]) || samples.Count == 0) continue;
        var owner = samples.MinBy(sample => Math.Pow(sample.X - cx, 2) + Math.Pow(sample.Y - cy, 2)).Name;
        entityCounts[owner] = entityCounts.GetValueOrDefault(owner) + 1;
        if (options.Flag("color-entities")) entities[i]!["color"] = colors[owner];
    }

    var json = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    var outputPath = Path.GetFullPath(options.Require("output-dwg"));
    Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
    File.WriteAllText(outputPath, drawing.ToJsonString(json));
    File.WriteAllText(options.Require("report"), new JsonObject
    {
        ["source_dwg"] = sourcePath,
        ["output_dwg"] = outputPath,
        ["hit_sample_count"] = samples.Count,
        ["view_count"] = views.Count,
        ["components"] = new JsonArray(colors.Select(pair => (JsonNode?)new JsonObject
        {
            ["component_name"] = pair.Key,
            ["color"] = pair.Value,
            ["sample_count"] = samples.Count(sample => sample.Name == pair.Key),
            ["entity_count"] = entityCounts.GetValueOrDefault(pair.Key)
        }).ToArray())
    }.ToJsonString(json));
    File.WriteAllLines(options.Require("legend"), colors.Select(pair => $"ACI {pair.Value}: {pair.Key}"));
    Console.WriteLine($"coloured {entityCounts.Values.Sum()} entities by {colors.Count} components");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine("DwgOwnershipContourDrawer: " + ex.Message);
    return 1;
}

static string OwnerName(string entityComponent) =>
    entityComponent.Split(';').Select(part => part.Trim()).FirstOrDefault(part => part.StartsWith("name="))?[5..] ?? entityComponent;
