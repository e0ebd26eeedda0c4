// Stand-in for the SolidWorks-side PartFeatureAudit tool. It reads a stand-in part (a .SLDPRT file
// holding the feature tree as JSON, see stubs/README.md), walks the features in tree order and
// writes them as modeling steps: SI units of the feature data become mm and degrees. The active
// part can't be read, since no SolidWorks runs here.
using System.Text.Json;
using System.Text.Json.Nodes;

var options = ToolArgs.Parse(args);
var output = options.Get("--output");
if (output is "" or "true")
{
    Console.Error.WriteLine("usage: PartFeatureAudit (--part-path <file.SLDPRT> | --active-part) --output <steps.json>");
    return 2;
}
var partPath = options.Get("--part-path");
if (partPath is "" or "true")
{
    Console.Error.WriteLine("SolidWorks is not running on this machine: there is no active part to audit.");
    return 3;
}

var part = JsonNode.Parse(File.ReadAllText(partPath))!.AsObject();
var steps = new JsonArray { Step("create_new_part", Path.GetFileNameWithoutExtension(partPath), "", new JsonObject()) };
foreach (var feature in part["features"]!.AsArray().Select(node => node!.AsObject()))
{
    var name = (string?)feature["name"] ?? "";
    var type = (string?)feature["type"] ?? "";
    if (type == "ProfileFeature")
    {
        steps.Add(Step(SketchSkill(feature), name, name, new JsonObject()));
        foreach (var segment in feature["segments"]?.AsArray().Select(node => node!.AsObject()) ?? [])
        {
            var (skill, arguments) = SegmentStep(segment);
            steps.Add(Step(skill, name, name, arguments));
        }
        steps.Add(Step("exit_sketch", name, name, new JsonObject()));
        continue;
    }

    var (featureSkill, featureArguments) = FeatureStep(type, feature);
    steps.Add(Step(featureSkill, name, name, featureArguments));
}

Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
File.WriteAllText(output, new JsonObject
{
    ["part_path"] = Path.GetFullPath(partPath),
    ["feature_count"] = part["features"]!.AsArray().Count,
    ["steps"] = steps
}.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
Console.WriteLine($"audited {steps.Count} steps from {partPath}");
return 0;

static JsonObject Step(string skill, string name, string sourceFeature, JsonObject arguments) => new()
{
    ["skill"] = skill,
    ["name"] = name,
    ["source_feature"] = sourceFeature,
    ["arguments"] = arguments
};

static string SketchSkill(JsonObject sketch) => (string?)sketch["plane"] switch
{
    "前视基准面" or "Front Plane" => "create_front_plane_sketch",
    "上视基准面" or "Top Plane" => "create_top_plane_sketch",
    "右视基准面" or "Right Plane" => "create_right_plane_sketch",
    _ => "create_face_sketch_by_signature"
};

static (string, JsonObject) SegmentStep(JsonObject segment) => (string?)segment["type"] switch
{
    "circle" => ("draw_circle_diameter_mm", new JsonObject
    {
        ["diameter_mm"] = Mm(2 * Number(segment, "radius")),
        ["cx_mm"] = Mm(Number(segment["center"]![0])),
        ["cy_mm"] = Mm(Number(segment["center"]![1]))
    }),
    "arc" => ("draw_arc_center_start_end_mm", new JsonObject
    {
        ["center_mm"] = Point(segment["center"]),
        ["start_mm"] = Point(segment["start"]),
        ["end_mm"] = Point(segment["end"])
    }),
    "centerline" => ("draw_center_line_mm", new JsonObject { ["start_mm"] = Point(segment["start"]), ["end_mm"] = Point(segment["end"]) }),
    "spline" => ("draw_spline_points_mm", new JsonObject { ["points_mm"] = new JsonArray(segment["points"]!.AsArray().Select(p => (JsonNode?)Point(p)).ToArray()) }),
    _ => ("draw_line_mm", new JsonObject { ["start_mm"] = Point(segment["start"]), ["end_mm"] = Point(segment["end"]) })
};

static (string, JsonObject) FeatureStep(string type, JsonObject feature) => type switch
{
    "Extrusion" or "Cut" => (type == "Cut" ? "extrude_cut_mm" : "extrude_boss_mm", new JsonObject
    {
        ["depth_mm"] = Mm(Number(feature, "depth")),
        ["end_condition"] = (string?)feature["end_condition"] ?? "blind",
        ["through_all"] = (string?)feature["end_condition"] == "through_all"
    }),
    "Revolution" or "RevCut" => (type == "RevCut" ? "create_revolve_cut_mm" : "create_revolve_boss_mm", new JsonObject { ["angle_deg"] = Deg(Number(feature, "angle")) }),
    "RefAxis" => ("create_reference_axis", new JsonObject()),
    "Helix" => ("create_helix_mm", new JsonObject
    {
        ["height_mm"] = Mm(Number(feature, "height")),
        ["pitch_mm"] = Mm(Number(feature, "pitch")),
        ["revolution"] = Number(feature, "revolutions")
    }),
    "SweepCut" when feature["profile_radius"] is not null => ("swept_cut_circular_profile_mm", new JsonObject { ["diameter_mm"] = Mm(2 * Number(feature, "profile_radius")) }),
    "SweepCut" => ("swept_cut_profile_path", new JsonObject()),
    "Sweep" => ("swept_boss_circular_profile_mm", new JsonObject { ["diameter_mm"] = Mm(2 * Number(feature, "profile_radius")) }),
    "CirPattern" => ("circular_pattern_feature", new JsonObject
    {
        ["count"] = Number(feature, "count"),
        ["angle_deg"] = Deg(Number(feature, "spacing")),
        ["axis_name"] = (string?)feature["axis"] ?? ""
    }),
    "LPattern" => ("linear_pattern_feature_mm", new JsonObject
    {
        ["count1"] = Number(feature, "count"),
        ["spacing1_mm"] = Mm(Number(feature, "spacing"))
    }),
    "MirrorPattern" => ("mirror_feature_about_plane", new JsonObject { ["plane_name"] = (string?)feature["plane"] ?? "" }),
    "Fillet" => ("fillet_edges_radius_mm", new JsonObject { ["radius_mm"] = Mm(Number(feature, "radius")) }),
    "Chamfer" => ("chamfer_edges_angle_distance_mm", new JsonObject
    {
        ["distance_mm"] = Mm(Number(feature, "distance")),
        ["angle_deg"] = Deg(Number(feature, "angle"))
    }),
    _ => (type, new JsonObject())
};

static double Number(JsonNode? node, string? key = null) => (key is null ? node : node?[key])?.GetValue<double>() ?? 0;

static double Mm(double metres) => Math.Round(metres * 1000, 4);

static double Deg(double radians) => Math.Round(radians * 180 / Math.PI, 4);

static JsonArray Point(JsonNode? point) => new(Mm(Number(point![0])), Mm(Number(point[1])));
