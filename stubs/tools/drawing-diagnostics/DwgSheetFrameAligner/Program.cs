// Stand-in for the AutoCAD-side DwgSheetFrameAligner: moves (and scales) the student's stand-in
// drawing so that its sheet frame — the box of its frame-layer entities, or of the whole drawing —
// lies on the frame of the reference (SolidWorks) drawing, and writes the moved drawing.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

var options = ToolArgs.Parse(args);
try
{
    var referencePath = Path.GetFullPath(options.Require("reference-dwg"));
    var studentPath = Path.GetFullPath(options.Require("student-dwg"));
    var outputPath = Path.GetFullPath(options.Require("output-dwg"));
    var (refBox, studentBox) = (Frame(DrawingRows.Read(referencePath)), Frame(DrawingRows.Read(studentPath)));
    var scale = studentBox.MaxX - studentBox.MinX > 1e-9 ? (refBox.MaxX - refBox.MinX) / (studentBox.MaxX - studentBox.MinX) : 1d;
    double X(double x) => Math.Round(refBox.MinX + (x - studentBox.MinX) * scale, 6);
    double Y(double y) => Math.Round(refBox.MinY + (y - studentBox.MinY) * scale, 6);

    var drawing = JsonNode.Parse(File.ReadAllText(studentPath))!.AsObject();
    foreach (var entity in drawing["entities"]!.AsArray().Select(node => node!.AsObject()))
    {
        foreach (var (key, value) in entity.ToList())
        {
            if (key is "radius" or "height" && value is JsonValue size)
            {
                entity[key] = (double)size * scale;
            }
            else if (value is JsonArray { Count: >= 2 } point && point[0] is JsonValue)
            {
                entity[key] = Moved(point);
            }
            else if (value is JsonArray list && list.All(item => item is JsonArray))
            {
                entity[key] = new JsonArray(list.Select(item => (JsonNode?)Moved(item!.AsArray())).ToArray());
            }
        }
    }
    Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
    File.WriteAllText(outputPath, drawing.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    Console.WriteLine($"aligned {studentPath} to the frame of {referencePath}: scale={scale:0.####}");
    return 0;

    JsonArray Moved(JsonArray point) =>
        new JsonArray(new JsonNode?[] { X((double)point[0]!), Y((double)point[1]!) }.Concat(point.Skip(2).Select(item => item?.DeepClone())).ToArray());
}
catch (Exception ex)
{
    Console.Error.WriteLine("DwgSheetFrameAligner: " + ex.Message);
    return 1;
}

static (double MinX, double MinY, double MaxX, double MaxY) Frame(List<JsonObject> rows)
{
    var words = new[] { "框", "frame", "border", "title", "format" };
    var framed = rows.Where(row => words.Any(word => ((string?)row["layer"] ?? "").Contains(word, StringComparison.OrdinalIgnoreCase))).ToList();
    var boxes = (framed.Count > 0 ? framed : rows).Select(row => row["bbox"]).OfType<JsonObject>().ToList();
    return (boxes.Min(b => (double)b["min_x"]!), boxes.Min(b => (double)b["min_y"]!), boxes.Max(b => (double)b["max_x"]!), boxes.Max(b => (double)b["max_y"]!));
}
