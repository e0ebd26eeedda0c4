/*
 * Nothing here calls SolidWorks: view outlines, section hatches and labels are computed only from
 * each face's stored centre, axis, normal and box. The active drawing is a JSON file resolved
 * against the process's current directory, so tools started from different folders see different
 * drawings.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

// Shared by the SolidWorks-side drawing stand-ins: the drawing active in the stand-in SolidWorks
// session (its model and placed views, kept under runtime/solidworks-standin/ between tool runs),
// the orthographic projection of a stand-in model's faces into a view, and stand-in DWG files
// (JSON layers and entities, see stubs/README.md).
internal sealed record SheetView(string Name, string Orientation, string Kind, double CenterX, double CenterY, string Label = "");

internal sealed record ProjectedShape(string ComponentId, int Face, string Kind, double[] Points, double Radius = 0)
{
    /// <summary>The 2-D box of a circle (centre, radius) or a segment (two points).</summary>
    public (double MinX, double MinY, double MaxX, double MaxY) Box => Kind == "circle"
        ? (Points[0] - Radius, Points[1] - Radius, Points[0] + Radius, Points[1] + Radius)
        : (Math.Min(Points[0], Points[2]), Math.Min(Points[1], Points[3]), Math.Max(Points[0], Points[2]), Math.Max(Points[1], Points[3]));
}

internal sealed class ActiveDrawing
{
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly string StatePath = Path.Combine(Directory.GetCurrentDirectory(), "runtime", "solidworks-standin", "active-drawing.json");

    public string ModelPath { get; set; } = "";
    public List<SheetView> Views { get; set; } = new();

    public static ActiveDrawing Load() =>
        File.Exists(StatePath) ? JsonSerializer.Deserialize<ActiveDrawing>(File.ReadAllText(StatePath)) ?? new() : new();

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(this, Json));
    }

    public SheetView View(string name) =>
        Views.FirstOrDefault(view => view.Name == name) ?? throw new InvalidOperationException("the active drawing has no view " + name);

    public void Move(string name, double dx, double dy)
    {
        var view = View(name);
        Views[Views.IndexOf(view)] = view with { CenterX = view.CenterX + dx, CenterY = view.CenterY + dy };
    }
}

internal static class ModelProjection
{
    public static readonly string[] Orientations = { "front", "back", "top", "bottom", "left", "right" };

    /// <summary>The orientation of the view placed beside ("right") or below ("down") a view, in first-angle projection.</summary>
    public static string Projected(string orientation, string direction) => (direction, orientation) switch
    {
        ("right", "front" or "top" or "bottom") => "left",
        ("right", "back") => "right",
        ("right", "left") => "back",
        ("right", _) => "front",
        (_, "top") => "back",
        (_, "bottom") => "front",
        _ => "top"
    };

    /// <summary>Sheet axes (u, v) of a model point in an orientation.</summary>
    private static (double U, double V) Map(string orientation, double x, double y, double z) => orientation switch
    {
        "front" => (z, y),
        "back" => (-z, y),
        "top" => (z, -x),
        "bottom" => (z, x),
        "left" => (x, y),
        _ => (-x, y)
    };

    private static double[] Direction(string orientation) => orientation switch
    {
        "front" or "back" => new[] { 1d, 0, 0 },
        "top" or "bottom" => new[] { 0, 1d, 0 },
        _ => new[] { 0, 0, 1d }
    };

    /// <summary>
    /// The outline of every face in the orientation: a cylinder seen along its axis is a circle,
    /// otherwise its silhouette rectangle with an axis line; a plane seen edge-on is a segment.
    /// </summary>
    public static List<ProjectedShape> Project(StandInAssembly model, string orientation)
    {
        var shapes = new List<ProjectedShape>();
        var direction = Direction(orientation);
        foreach (var component in model.Components)
        {
            foreach (var face in component.Faces)
            {
                var center = Vector(face.Center) ?? new[] { 0d, 0, 0 };
                if (face.Surface == "cylinder")
                {
                    var axis = Vector(face.Axis) ?? new[] { 0d, 0, 1 };
                    var radius = face.DiameterMm / 2;
                    // Only cylinders and edge-on planes produce outlines, and hidden lines are
                    // never removed. A plane facing the view adds nothing, whereas a SolidWorks
                    // drawing view draws the visible edges of every face.
                    if (Math.Abs(Dot(axis, direction)) > 0.99)
                    {
                        var (cu, cv) = Map(orientation, center[0], center[1], center[2]);
                        shapes.Add(new ProjectedShape(component.Id, face.Index, "circle", new[] { cu, cv }, radius));
                        continue;
                    }
                    var half = face.LengthMm / 2;
                    var (u0, v0) = Map(orientation, center[0] - axis[0] * half, center[1] - axis[1] * half, center[2] - axis[2] * half);
                    var (u1, v1) = Map(orientation, center[0] + axis[0] * half, center[1] + axis[1] * half, center[2] + axis[2] * half);
                    var length = Math.Sqrt((u1 - u0) * (u1 - u0) + (v1 - v0) * (v1 - v0));
                    var (tu, tv) = ((u1 - u0) / length, (v1 - v0) / length);
                    var (nu, nv) = (-tv * radius, tu * radius);
                    shapes.Add(new ProjectedShape(component.Id, face.Index, "line", new[] { u0 + nu, v0 + nv, u1 + nu, v1 + nv }));
                    shapes.Add(new ProjectedShape(component.Id, face.Index, "line", new[] { u0 - nu, v0 - nv, u1 - nu, v1 - nv }));
                    shapes.Add(new ProjectedShape(component.Id, face.Index, "line", new[] { u0 - nu, v0 - nv, u0 + nu, v0 + nv }));
                    shapes.Add(new ProjectedShape(component.Id, face.Index, "line", new[] { u1 - nu, v1 - nv, u1 + nu, v1 + nv }));
                    shapes.Add(new ProjectedShape(component.Id, face.Index, "axis", new[] { u0 - tu * 3, v0 - tv * 3, u1 + tu * 3, v1 + tv * 3 }));
                }
                else if (Vector(face.Normal) is { } normal && Math.Abs(Dot(normal, direction)) < 0.01 && Vector(face.BBox) is { Length: 6 } box)
                {
                    var (a, b) = (Map(orientation, box[0], box[1], box[2]), Map(orientation, box[3], box[4], box[5]));
                    if (Math.Abs(a.U - b.U) + Math.Abs(a.V - b.V) > 1e-6)
                    {
                        shapes.Add(new ProjectedShape(component.Id, face.Index, "line", new[] { a.U, a.V, b.U, b.V }));
                    }
                }
            }
        }
        return shapes;
    }

    /// <summary>The shapes of a placed view, moved so that their box is centred on the view centre.</summary>
    public static List<ProjectedShape> Place(StandInAssembly model, SheetView view)
    {
        var shapes = Project(model, view.Orientation);
        if (shapes.Count == 0) return shapes;
        var boxes = shapes.Select(shape => shape.Box).ToList();
        var (dx, dy) = (view.CenterX - (boxes.Min(b => b.MinX) + boxes.Max(b => b.MaxX)) / 2, view.CenterY - (boxes.Min(b => b.MinY) + boxes.Max(b => b.MaxY)) / 2);
        return shapes.Select(shape => shape with
        {
            Points = shape.Points.Select((value, i) => Math.Round(value + (i % 2 == 0 ? dx : dy), 4)).ToArray()
        }).ToList();
    }

    /// <summary>
    /// The stand-in DWG of a drawing: the sheet frame, the outlines (heavy) and axes (centre
    /// lines) of each view, and for a section view the hatch of each designed part and its label.
    /// </summary>
    public static JsonObject ExportDrawing(StandInAssembly model, IEnumerable<SheetView> views)
    {
        var entities = new JsonArray();
        var handle = 0x200;
        void Add(JsonObject entity)
        {
            entity["handle"] = (handle++).ToString("X");
            entities.Add(entity);
        }
        JsonArray Point(double x, double y) => new(x, y);
        // The sheet is always a fixed 420 x 297 mm frame with an inner border inset 25 mm on the
        // left and 5 mm on the other sides, whatever sheet format the drawing would have in
        // SolidWorks.
        foreach (var (a, b) in new[] { ((0d, 0d), (420d, 297d)), ((25d, 5d), (415d, 292d)) })
        {
            Add(new JsonObject { ["object_name"] = "AcDbPolyline", ["layer"] = "FORMAT", ["closed"] = true,
                ["vertices"] = new JsonArray(Point(a.Item1, a.Item2), Point(b.Item1, a.Item2), Point(b.Item1, b.Item2), Point(a.Item1, b.Item2)) });
        }
        foreach (var view in views)
        {
            var shapes = Place(model, view);
            foreach (var shape in shapes)
            {
                Add(shape.Kind == "circle"
                    ? new JsonObject { ["object_name"] = "AcDbCircle", ["layer"] = "0", ["lineweight"] = 50, ["center"] = Point(shape.Points[0], shape.Points[1]), ["radius"] = shape.Radius }
                    : new JsonObject
                    {
                        ["object_name"] = "AcDbLine",
                        ["layer"] = shape.Kind == "axis" ? "CENTER" : "0",
                        ["linetype"] = shape.Kind == "axis" ? "CENTER" : "Continuous",
                        ["lineweight"] = shape.Kind == "axis" ? 25 : 50,
                        ["start"] = Point(shape.Points[0], shape.Points[1]),
                        ["end"] = Point(shape.Points[2], shape.Points[3])
                    });
            }
            if (view.Kind != "section" || shapes.Count == 0) continue;
            // A section view here gets one rectangular hatch per non-standard part, covering that
            // part's whole projected box, rather than hatching only the faces that the cutting
            // plane exposes.
            foreach (var part in shapes.Where(shape => shape.Kind != "axis" && !model.Component(shape.ComponentId).Standard).GroupBy(shape => shape.ComponentId))
            {
                var boxes = part.Select(shape => shape.Box).ToList();
                var (x0, y0, x1, y1) = (boxes.Min(b => b.MinX), boxes.Min(b => b.MinY), boxes.Max(b => b.MaxX), boxes.Max(b => b.MaxY));
                Add(new JsonObject { ["object_name"] = "AcDbHatch", ["layer"] = "HATCH", ["lineweight"] = 18, ["pattern_name"] = "ANSI31",
                    ["boundary"] = new JsonArray(Point(x0, y0), Point(x1, y0), Point(x1, y1), Point(x0, y1)) });
            }
            var top = shapes.Max(shape => shape.Box.MaxY);
            Add(new JsonObject { ["object_name"] = "AcDbText", ["layer"] = "0", ["text"] = view.Label, ["height"] = 5, ["insertion_point"] = Point(view.CenterX - 6, top + 8) });
        }
        return new JsonObject
        {
            ["type"] = "drawing",
            ["name"] = model.Name,
            ["layers"] = new JsonArray(
                new JsonObject { ["name"] = "0", ["linetype"] = "Continuous", ["lineweight"] = 50 },
                new JsonObject { ["name"] = "CENTER", ["linetype"] = "CENTER", ["lineweight"] = 25 },
                new JsonObject { ["name"] = "HATCH", ["linetype"] = "Continuous", ["lineweight"] = 18 },
                new JsonObject { ["name"] = "FORMAT", ["linetype"] = "Continuous", ["lineweight"] = 35 }),
            ["entities"] = entities
        };
    }

    public static void Save(string path, JsonNode drawing)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, drawing.ToJsonString(ActiveDrawing.Json));
    }

    private static double[]? Vector(JsonNode? node) => node is JsonArray array ? array.Select(item => (double)item!).ToArray() : null;

    private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
}
