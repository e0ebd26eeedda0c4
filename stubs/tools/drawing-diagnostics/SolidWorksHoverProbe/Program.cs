// Stand-in for the SolidWorks-side SolidWorksHoverProbe: hovers a grid over the views of the
// drawing active in the stand-in SolidWorks session (--views-only) and records, per grid point,
// which component lies under the cursor — the innermost face outline (cylinder silhouette or
// circle) of the model's projection that contains the point — as JSON lines.
using System.Globalization;
using System.Text.Json.Nodes;

var options = ToolArgs.Parse(args);
var LineJson = new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
try
{
    var step = double.Parse(options.Get("step-mm", "2"), CultureInfo.InvariantCulture);
    if (step <= 0) throw new ArgumentException("--step-mm must be positive");
    var output = Path.GetFullPath(options.Require("output"));
    var drawing = ActiveDrawing.Load();
    if (drawing.Views.Count == 0) throw new InvalidOperationException("the active drawing has no views");
    var model = StandInAssembly.Load(drawing.ModelPath);

    var lines = new List<string>();
    var hits = 0;
    foreach (var view in drawing.Views)
    {
        var regions = ModelProjection.Place(model, view)
            .Where(shape => shape.Kind != "axis")
            .GroupBy(shape => (shape.ComponentId, shape.Face))
            .Select(group => (Component: model.Component(group.Key.ComponentId), Box: Union(group.Select(shape => shape.Box)), Circle: group.FirstOrDefault(shape => shape.Kind == "circle")))
            .Where(region => region.Box.MaxX - region.Box.MinX > 1e-6 && region.Box.MaxY - region.Box.MinY > 1e-6)
            .ToList();
        var viewBox = Union(regions.Select(region => region.Box));
        for (var y = viewBox.MinY; y <= viewBox.MaxY + 1e-9; y += step)
        {
            for (var x = viewBox.MinX; x <= viewBox.MaxX + 1e-9; x += step)
            {
                var owner = regions
                    .Where(region => region.Circle is { } circle
                        ? Math.Pow(x - circle.Points[0], 2) + Math.Pow(y - circle.Points[1], 2) <= circle.Radius * circle.Radius
                        : x >= region.Box.MinX && x <= region.Box.MaxX && y >= region.Box.MinY && y <= region.Box.MaxY)
                    .OrderBy(region => (region.Box.MaxX - region.Box.MinX) * (region.Box.MaxY - region.Box.MinY))
                    .Select(region => region.Component)
                    .FirstOrDefault();
                hits += owner is null ? 0 : 1;
                lines.Add(new JsonObject
                {
                    ["Hit"] = owner is not null,
                    ["SheetXMm"] = Math.Round(x, 4),
                    ["SheetYMm"] = Math.Round(y, 4),
                    ["View"] = view.Name,
                    ["Ownership"] = owner is null ? null : new JsonObject { ["EntityComponent"] = $"id={owner.Id};name={owner.Name};type={(owner.Standard ? "standard" : "part")}" }
                }.ToJsonString(LineJson));
            }
        }
    }
    Directory.CreateDirectory(Path.GetDirectoryName(output)!);
    File.WriteAllLines(output, lines);
    Console.WriteLine($"hovered {lines.Count} grid points of {drawing.Views.Count} views, {hits} hits");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine("SolidWorksHoverProbe: " + ex.Message);
    return 1;
}

static (double MinX, double MinY, double MaxX, double MaxY) Union(IEnumerable<(double MinX, double MinY, double MaxX, double MaxY)> boxes)
{
    var list = boxes.ToList();
    return (list.Min(b => b.MinX), list.Min(b => b.MinY), list.Max(b => b.MaxX), list.Max(b => b.MaxY));
}
