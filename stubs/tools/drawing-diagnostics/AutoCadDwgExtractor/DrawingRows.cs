using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// The AutoCAD side's reading of one entity of a stand-in drawing (see stubs/README.md): its common
// row (space, index, object name, handle, layer, effective linetype and lineweight, colour), the
// details of its kind with a bounding box, and the category files it belongs to.
internal sealed record DrawingLayer(string Name, string Linetype, int Lineweight);

internal static class DrawingRows
{
    /// <summary>The rows of every entity of a stand-in drawing, its layers resolving ByLayer.</summary>
    public static List<JsonObject> Read(string path)
    {
        var drawing = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        var layers = (drawing["layers"] as JsonArray ?? new JsonArray())
            .Select(layer => new DrawingLayer((string)layer!["name"]!, (string?)layer["linetype"] ?? "Continuous", (int?)layer["lineweight"] ?? 25))
            .ToDictionary(layer => layer.Name);
        return drawing["entities"]!.AsArray().Select((entity, index) => Row(entity!.AsObject(), index, layers)).ToList();
    }

    private static readonly string[] CommonKeys = { "space", "index", "object_name", "handle", "layer", "linetype", "color", "lineweight" };

    public static JsonObject Row(JsonObject entity, int index, IReadOnlyDictionary<string, DrawingLayer> layers)
    {
        var objectName = (string?)entity["object_name"] ?? "";
        var layerName = (string?)entity["layer"] ?? "0";
        var layer = layers.TryGetValue(layerName, out var found) ? found : new DrawingLayer(layerName, "Continuous", 25);
        var linetype = (string?)entity["linetype"] is { Length: > 0 } own && !own.Equals("ByLayer", StringComparison.OrdinalIgnoreCase) ? own : layer.Linetype;
        var lineweight = entity["lineweight"] is JsonValue weight && (int)weight >= 0 ? (int)weight : layer.Lineweight;
        var row = new JsonObject
        {
            ["space"] = (string?)entity["space"] ?? "ModelSpace",
            ["index"] = index,
            ["object_name"] = objectName,
            ["handle"] = (string?)entity["handle"] ?? index.ToString("X", CultureInfo.InvariantCulture),
            ["layer"] = layerName,
            ["linetype"] = linetype,
            ["color"] = entity["color"] is JsonValue color ? (int)color : 256,
            ["lineweight"] = lineweight
        };
        foreach (var (key, value) in Details(entity, objectName))
        {
            row[key] = value;
        }
        return row;
    }

    public static JsonObject Common(JsonObject row) =>
        new(CommonKeys.Select(key => KeyValuePair.Create(key, row[key]?.DeepClone())));

    public static bool IsDimension(string objectName) => objectName.Contains("Dimension", StringComparison.OrdinalIgnoreCase);

    public static bool IsGeometry(string objectName) =>
        new[] { "Line", "Circle", "Arc", "Spline", "Hatch", "Wipeout", "RasterImage" }.Any(word => objectName.Contains(word, StringComparison.OrdinalIgnoreCase));

    public static bool IsAnnotation(string objectName) =>
        objectName.Contains("Text", StringComparison.OrdinalIgnoreCase) || objectName.Contains("BlockReference", StringComparison.OrdinalIgnoreCase);

    public static bool LooksLikeRoughness(string text) =>
        Regex.IsMatch(text, @"\bR[az]\s*\d", RegexOptions.IgnoreCase) || new[] { "粗糙", "其余", "rough" }.Any(word => text.Contains(word, StringComparison.OrdinalIgnoreCase));

    public static bool LooksLikeGeometricTolerance(string text) =>
        new[] { "位置度", "同轴度", "平行度", "垂直度", "圆跳动", "geotol" }.Any(word => text.Contains(word, StringComparison.OrdinalIgnoreCase))
        || Regex.IsMatch(text, "[⊥∥⌖◎⌯⌭]");

    public static bool LooksLikeDatum(string text) =>
        text.Contains("基准", StringComparison.OrdinalIgnoreCase) || text.Contains("datum", StringComparison.OrdinalIgnoreCase);

    /// <summary>The AutoCAD text codes and MText formatting turned into plain text.</summary>
    public static string CleanText(string text)
    {
        var value = Regex.Replace(text ?? "", "%%c", "Φ", RegexOptions.IgnoreCase);
        value = Regex.Replace(value, "%%d", "°", RegexOptions.IgnoreCase);
        value = Regex.Replace(value, "%%p", "±", RegexOptions.IgnoreCase);
        value = Regex.Replace(value, @"\\[AHFCTQW][^;]*;", "");
        value = Regex.Replace(value, @"\\S([^;^]+)\^([^;]*);", "$1/$2");
        value = Regex.Replace(value, @"\\S([^;]+);", "$1");
        value = value.Replace("{", "").Replace("}", "").Replace(@"\P", " ");
        return Regex.Replace(value, @"\s+", " ").Trim();
    }

    private static IEnumerable<(string, JsonNode?)> Details(JsonObject entity, string objectName)
    {
        var points = new List<(double X, double Y)>();
        JsonArray Point(string key)
        {
            var node = entity[key]!.AsArray();
            var (x, y, z) = ((double)node[0]!, (double)node[1]!, node.Count > 2 ? (double)node[2]! : 0d);
            points.Add((x, y));
            return new JsonArray(x, y, z);
        }
        IEnumerable<(string, JsonNode?)> Points(params string[] keys) =>
            keys.Where(key => entity[key] is JsonArray).Select(key => (key, (JsonNode?)Point(key))).ToList();

        var details = new List<(string, JsonNode?)>();
        if (objectName.Contains("Dimension", StringComparison.OrdinalIgnoreCase))
        {
            var measurement = entity["measurement"] is JsonValue value ? (double)value : (double?)null;
            var rawOverride = (string?)entity["text_override"] ?? "";
            var shown = measurement?.ToString("0.###", CultureInfo.InvariantCulture) ?? "";
            details.Add(("measurement", measurement));
            details.Add(("text_override", rawOverride));
            details.Add(("text", CleanText(rawOverride.Length > 0 ? rawOverride.Replace("<>", shown) : shown)));
            details.AddRange(Points("text_position", "xline1_point", "xline2_point", "dim_line_point", "center", "chord_point"));
        }
        else if (objectName.Contains("Text", StringComparison.OrdinalIgnoreCase))
        {
            var raw = (string?)entity["text"] ?? "";
            var height = entity["height"] is JsonValue h ? (double)h : 3.5;
            details.Add(("text", CleanText(raw)));
            details.Add(("raw_text", raw));
            details.Add(("height", height));
            details.Add(("rotation", entity["rotation"] is JsonValue r ? (double)r : 0d));
            details.AddRange(Points("insertion_point"));
            var (x, y) = points[0];
            points.Add((x + height * 0.7 * Math.Max(1, CleanText(raw).Length), y + height));
        }
        else if (objectName.Contains("BlockReference", StringComparison.OrdinalIgnoreCase))
        {
            var attributes = (entity["attributes"] as JsonArray ?? new JsonArray()).Select(item => (JsonNode?)new JsonObject
            {
                ["tag"] = (string?)item!["tag"] ?? "",
                ["value"] = CleanText((string?)item["value"] ?? ""),
                ["raw_value"] = (string?)item["value"] ?? ""
            }).ToArray();
            details.Add(("name", (string?)entity["name"] ?? ""));
            details.Add(("effective_name", (string?)entity["effective_name"] ?? (string?)entity["name"] ?? ""));
            details.Add(("rotation", entity["rotation"] is JsonValue r ? (double)r : 0d));
            details.AddRange(Points("insertion_point"));
            if (attributes.Length > 0)
            {
                details.Add(("attributes", new JsonArray(attributes)));
                details.Add(("text", string.Join(" ", attributes.Select(item => (string?)item!["value"]))));
            }
            var (x, y) = points[0];
            points.Add((x - 4, y - 4));
            points.Add((x + 4, y + 4));
        }
        else if (objectName.Contains("Circle", StringComparison.OrdinalIgnoreCase) || objectName.Contains("Arc", StringComparison.OrdinalIgnoreCase))
        {
            var radius = (double)entity["radius"]!;
            details.AddRange(Points("center"));
            var (cx, cy) = points[0];
            details.Add(("radius", radius));
            if (objectName.Contains("Circle", StringComparison.OrdinalIgnoreCase))
            {
                details.Add(("diameter", radius * 2));
                points.Add((cx - radius, cy - radius));
                points.Add((cx + radius, cy + radius));
            }
            else
            {
                var start = (double)entity["start_angle"]!;
                var end = (double)entity["end_angle"]!;
                var sweep = ((end - start) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
                details.Add(("start_angle", start));
                details.Add(("end_angle", end));
                details.Add(("start", new JsonArray(cx + radius * Math.Cos(start), cy + radius * Math.Sin(start), 0d)));
                details.Add(("end", new JsonArray(cx + radius * Math.Cos(end), cy + radius * Math.Sin(end), 0d)));
                points.RemoveAt(0);
                foreach (var angle in new[] { start, end }.Concat(Enumerable.Range(0, 4).Select(quarter => quarter * Math.PI / 2)
                    .Where(angle => ((angle - start) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI) <= sweep)))
                {
                    points.Add((cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle)));
                }
            }
        }
        else if (entity["vertices"] is JsonArray || entity["boundary"] is JsonArray || entity["fit_points"] is JsonArray)
        {
            var key = entity["vertices"] is JsonArray ? "vertices" : entity["boundary"] is JsonArray ? "boundary" : "fit_points";
            var vertices = entity[key]!.AsArray().Select(node => ((double)node![0]!, (double)node[1]!)).ToList();
            points.AddRange(vertices);
            details.Add((key, new JsonArray(vertices.Select(v => (JsonNode?)new JsonArray(v.Item1, v.Item2, 0d)).ToArray())));
            details.Add(("kind", objectName.Contains("Hatch", StringComparison.OrdinalIgnoreCase) ? "hatch"
                : objectName.Contains("Spline", StringComparison.OrdinalIgnoreCase) ? "spline"
                : objectName.Contains("Leader", StringComparison.OrdinalIgnoreCase) ? "leader" : "polyline"));
            if (key != "boundary")
            {
                details.Add(("start", new JsonArray(vertices[0].Item1, vertices[0].Item2, 0d)));
                details.Add(("end", new JsonArray(vertices[^1].Item1, vertices[^1].Item2, 0d)));
            }
            foreach (var extra in new[] { "pattern_name", "pattern_scale", "closed", "degree", "text" })
            {
                if (entity[extra] is not null) details.Add((extra, extra == "text" ? CleanText((string?)entity[extra] ?? "") : entity[extra]!.DeepClone()));
            }
        }
        else
        {
            details.AddRange(Points("start", "end", "center", "insertion_point"));
            if (entity["text"] is JsonValue text)
            {
                details.Add(("text", CleanText((string?)text ?? "")));
                details.Add(("raw_text", (string?)text ?? ""));
            }
        }

        if (points.Count > 0)
        {
            details.Add(("bbox", new JsonObject
            {
                ["min_x"] = points.Min(p => p.X),
                ["min_y"] = points.Min(p => p.Y),
                ["max_x"] = points.Max(p => p.X),
                ["max_y"] = points.Max(p => p.Y)
            }));
        }
        return details;
    }
}
