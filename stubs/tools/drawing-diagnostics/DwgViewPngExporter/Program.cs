// Stand-in for the AutoCAD-side DwgViewPngExporter (a renderer): for each --view-bounds-mm
// id=minX,minY,maxX,maxY it writes <output-dir>/<id>.png, a blank picture sized from the view box
// (4 px per mm, with the padding; grown over the annotations that touch the view when
// --include-annotations-in-bounds is given), and png-export.json, which lists per image the
// highlighted handles and boxes that fall inside its view, read from the stand-in drawing.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Box = (double MinX, double MinY, double MaxX, double MaxY);

var options = ToolArgs.Parse(args);
try
{
    var drawingPath = Path.GetFullPath(options.Require("drawing-path"));
    var outputDir = Path.GetFullPath(options.Require("output-dir"));
    var padding = double.TryParse(options.Get("padding-mm"), NumberStyles.Float, CultureInfo.InvariantCulture, out var pad) ? pad : 0d;
    var rows = DrawingRows.Read(drawingPath);
    var highlightHandles = options.Get("highlight-handles").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
    var highlightBoxes = options.All("highlight-boxes-mm").Select(ParseNamedBox).ToList();
    var views = options.All("view-bounds-mm").Select(ParseNamedBox).ToList();
    if (views.Count == 0)
    {
        throw new ArgumentException("no --view-bounds-mm given");
    }

    Directory.CreateDirectory(outputDir);
    var images = new JsonArray();
    foreach (var (id, viewBox) in views)
    {
        var box = viewBox;
        if (options.Flag("include-annotations-in-bounds"))
        {
            foreach (var annotation in rows.Where(row => IsAnnotation((string?)row["object_name"] ?? "")).Select(BoxOf).OfType<Box>().Where(b => Touches(b, viewBox)))
            {
                box = (Math.Min(box.MinX, annotation.MinX), Math.Min(box.MinY, annotation.MinY), Math.Max(box.MaxX, annotation.MaxX), Math.Max(box.MaxY, annotation.MaxY));
            }
        }
        var width = Math.Clamp((int)Math.Ceiling((box.MaxX - box.MinX + 2 * padding) * 4), 16, 4000);
        var height = Math.Clamp((int)Math.Ceiling((box.MaxY - box.MinY + 2 * padding) * 4), 16, 4000);
        var file = Path.Combine(outputDir, id + ".png");
        BlankPng.Write(file, width, height);
        images.Add(new JsonObject
        {
            ["id"] = id,
            ["file"] = file,
            ["bounds_mm"] = new JsonArray(box.MinX, box.MinY, box.MaxX, box.MaxY),
            ["width_px"] = width,
            ["height_px"] = height,
            ["highlighted_handles"] = new JsonArray(rows.Where(row => highlightHandles.Contains((string?)row["handle"] ?? "") && BoxOf(row) is Box b && Touches(b, box))
                .Select(row => (JsonNode?)(string?)row["handle"]).ToArray()),
            ["highlighted_boxes"] = new JsonArray(highlightBoxes.Where(item => Touches(item.Box, box)).Select(item => (JsonNode?)item.Id).ToArray())
        });
    }
    File.WriteAllText(Path.Combine(outputDir, "png-export.json"), new JsonObject { ["drawing_path"] = drawingPath, ["images"] = images }
        .ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    Console.WriteLine($"exported {images.Count} view images of {drawingPath}");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine("DwgViewPngExporter: " + ex.Message);
    return 1;
}

static (string Id, Box Box) ParseNamedBox(string value)
{
    var separator = value.LastIndexOf('=');
    var numbers = value[(separator + 1)..].Split(',').Select(part => double.Parse(part, CultureInfo.InvariantCulture)).ToArray();
    return (value[..separator], (numbers[0], numbers[1], numbers[2], numbers[3]));
}

static Box? BoxOf(JsonObject row) => row["bbox"] is JsonObject b ? ((double)b["min_x"]!, (double)b["min_y"]!, (double)b["max_x"]!, (double)b["max_y"]!) : null;

static bool Touches(Box a, Box b) => a.MinX <= b.MaxX && b.MinX <= a.MaxX && a.MinY <= b.MaxY && b.MinY <= a.MaxY;

static bool IsAnnotation(string objectName) =>
    new[] { "Dimension", "Text", "Leader", "BlockReference", "Fcf" }.Any(word => objectName.Contains(word, StringComparison.OrdinalIgnoreCase));
