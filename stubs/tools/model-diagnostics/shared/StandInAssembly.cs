using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

// Shared by the SolidWorks-side model tool stand-ins (SectionBrepExtractor, BrepFaultProbe): a
// stand-in model (.SLDASM/.SLDPRT holding components, faces, contacts, mates and functional groups
// as JSON, see stubs/README.md) and the B-rep evidence extracted from it — the run status, the
// section report with the face contacts computed from the faces, and blank evidence images with
// their manifest.
internal sealed record StandInFace(
    int Index, string Surface, string Role, double DiameterMm, double LengthMm, double AreaMm2,
    JsonNode? Center, JsonNode? Axis, JsonNode? Normal, JsonNode? BBox, string Process, string PrimaryView, string PatternType)
{
    public string Describe() => Surface == "cylinder"
        ? $"{Role}为直径{DiameterMm:0.###}毫米、长{LengthMm:0.###}毫米的圆柱面"
        : $"{Role}为面积{AreaMm2:0.#}平方毫米的平面";
}

internal sealed record StandInComponent(
    string Id, string Name, bool Standard, string Function, string PrimaryView, string PatternType, List<StandInFace> Faces);

internal sealed record StandInContact(string Id, StandInComponent A, StandInFace FaceA, StandInComponent B, StandInFace FaceB)
{
    public bool Cylindrical => FaceA.Surface == "cylinder" && FaceB.Surface == "cylinder";

    public bool Planar => FaceA.Surface == "plane" && FaceB.Surface == "plane";

    public string Kind => Cylindrical ? "cylindrical_fit" : Planar ? "planar_contact" : "mixed_contact";

    /// <summary>Radial clearance of two cylinders, or the distance between two planes along A's normal.</summary>
    public double GapMm
    {
        get
        {
            if (Cylindrical) return Math.Round(Math.Abs(FaceA.DiameterMm - FaceB.DiameterMm) / 2, 4);
            if (!Planar || FaceA.Normal is null || FaceA.Center is null || FaceB.Center is null) return 0;
            return Math.Round(Math.Abs(Enumerable.Range(0, 3).Sum(i => ((double)FaceB.Center[i]! - (double)FaceA.Center[i]!) * (double)FaceA.Normal[i]!)), 4);
        }
    }

    public double OverlapMm2 => Cylindrical
        ? Math.Round(Math.PI * Math.Min(FaceA.DiameterMm, FaceB.DiameterMm) * Math.Min(FaceA.LengthMm, FaceB.LengthMm), 1)
        : Math.Round(Math.Min(FaceA.AreaMm2, FaceB.AreaMm2), 1);
}

internal sealed record StandInMate(string Id, string A, string B, string Name, string Type);

internal sealed record StandInGroup(string Id, string Name, string Function, List<string> Components);

internal sealed class StandInAssembly
{
    public string Path { get; private init; } = "";
    public string Name { get; private init; } = "";
    public List<StandInComponent> Components { get; } = new();
    public List<StandInContact> Contacts { get; } = new();
    public List<StandInMate> Mates { get; } = new();
    public List<StandInGroup> Groups { get; } = new();

    public static StandInAssembly Load(string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        var model = new StandInAssembly
        {
            Path = System.IO.Path.GetFullPath(path),
            Name = (string?)root["name"] ?? System.IO.Path.GetFileNameWithoutExtension(path)
        };
        foreach (var item in Items(root, "components"))
        {
            var faces = Items(item, "faces").Select((face, i) =>
            {
                var diameter = Number(face, "diameter_mm");
                var length = Number(face, "length_mm");
                var surface = (string?)face["surface"] ?? "plane";
                return new StandInFace(i + 1, surface, (string?)face["role"] ?? "", diameter, length,
                    face["area_mm2"] is null && surface == "cylinder" ? Math.Round(Math.PI * diameter * length, 1) : Number(face, "area_mm2"),
                    face["center_mm"]?.DeepClone(), face["axis"]?.DeepClone(), face["normal"]?.DeepClone(), face["bbox_mm"]?.DeepClone(),
                    (string?)face["process"] ?? "machined", (string?)face["primary_view"] ?? "", (string?)face["pattern_type"] ?? "");
            }).ToList();
            model.Components.Add(new StandInComponent((string)item["id"]!, (string?)item["name"] ?? (string)item["id"]!,
                (bool?)item["standard"] ?? false, (string?)item["function"] ?? "", (string?)item["primary_view"] ?? "part_local_shape",
                (string?)item["pattern_type"] ?? "part_overall_structure", faces));
        }
        foreach (var item in Items(root, "contacts"))
        {
            var (a, faceA) = model.Face(item["a"]!);
            var (b, faceB) = model.Face(item["b"]!);
            model.Contacts.Add(new StandInContact((string)item["id"]!, a, faceA, b, faceB));
        }
        model.Mates.AddRange(Items(root, "mates").Select(item => new StandInMate(
            (string)item["id"]!, (string)item["a"]!, (string)item["b"]!, (string?)item["name"] ?? "", (string?)item["type"] ?? "")));
        model.Groups.AddRange(Items(root, "functional_groups").Select(item => new StandInGroup(
            (string)item["id"]!, (string?)item["name"] ?? "", (string?)item["function"] ?? "",
            item["components"]!.AsArray().Select(id => (string)id!).ToList())));
        return model;
    }

    public StandInComponent Component(string id) => Components.First(component => component.Id == id);

    private (StandInComponent, StandInFace) Face(JsonNode reference)
    {
        var component = Component((string)reference["component"]!);
        return (component, component.Faces[(int)reference["face"]! - 1]);
    }

    private static IEnumerable<JsonObject> Items(JsonNode node, string name) =>
        node[name]?.AsArray().Select(item => item!.AsObject()) ?? Enumerable.Empty<JsonObject>();

    private static double Number(JsonNode node, string name) => node[name] is null ? 0 : (double)node[name]!;
}

/// <summary>extractions/primary_y/run_status.json, rewritten at every stage.</summary>
internal sealed class RunStatus(string path)
{
    private readonly JsonArray _stages = new();

    public void Stage(string name, string message = "") => Write(name, message, "");

    public void Fail(string error) => Write("failed", error, error);

    private void Write(string stage, string message, string error)
    {
        _stages.Add(new JsonObject { ["Name"] = stage, ["Message"] = message, ["At"] = DateTimeOffset.Now.ToString("O") });
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, new JsonObject { ["CurrentStage"] = stage, ["Error"] = error, ["Stages"] = _stages.DeepClone() }.ToJsonString(ModelEvidence.Json));
    }
}

internal static class ModelEvidence
{
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string PartImage(StandInComponent component) => $"part_images/{component.Id}.png";

    public static string HighlightImage(StandInComponent component) => $"component_highlights/{component.Id}.png";

    public static string FeatureImage(StandInComponent component, StandInFace face) => $"feature_highlights/{component.Id}_f{face.Index}.png";

    public static string InterfaceImage(StandInContact contact) => $"physical_interfaces/{contact.Id}.png";

    public static string GroupImage(StandInGroup group) => $"functional_group_evidence/{group.Id}/overview.png";

    /// <summary>
    /// The evidence step of a tool's command line "&lt;model&gt; --output &lt;dir&gt; …": the model is read
    /// and its evidence written; null after the error is printed and the run status marked failed.
    /// </summary>
    public static (StandInAssembly Model, string OutputDir, ToolArgs Options)? ExtractFromCommandLine(string[] args, string usage)
    {
        var options = ToolArgs.Parse(args);
        if (options.Positional.Count == 0)
        {
            Console.Error.WriteLine("usage: " + usage);
            return null;
        }
        var outputDir = options.Require("output");
        Directory.CreateDirectory(outputDir);
        var status = new RunStatus(Path.Combine(outputDir, "extractions", "primary_y", "run_status.json"));
        try
        {
            var model = StandInAssembly.Load(options.Positional[0]);
            Extract(model, outputDir, status);
            return (model, outputDir, options);
        }
        catch (Exception ex)
        {
            status.Fail(ex.Message);
            Console.Error.WriteLine(ex.Message);
            return null;
        }
    }

    /// <summary>The B-rep evidence of the model: section report, images and their manifest.</summary>
    public static void Extract(StandInAssembly model, string outputDir, RunStatus status)
    {
        status.Stage("connect_solidworks", "stand-in: the model is read from its stand-in file");
        status.Stage("open_doc", model.Path);
        status.Stage("enumerate_components", $"{model.Components.Count} components");
        foreach (var component in model.Components)
        {
            status.Stage(component.Standard ? "enumerate_component_skipped_standard" : "enumerate_component_completed", component.Name);
        }
        status.Stage("enumerate_components_completed", "");
        status.Stage("build_assembly_face_contacts", $"{model.Contacts.Count} contacts");
        status.Stage("verify_trimmed_contacts_completed", "");
        status.Stage("write_report", "section_brep_report.json");
        File.WriteAllText(Path.Combine(outputDir, "section_brep_report.json"), SectionReport(model).ToJsonString(Json));

        status.Stage("export_model_images", "");
        var images = new JsonArray();
        void Image(string relative, string family, string kind, string purpose, IEnumerable<string> refs, string label)
        {
            BlankPng.Write(Path.Combine(outputDir, relative), 640, 480);
            status.Stage("image_export", relative);
            images.Add(new JsonObject
            {
                ["path"] = relative,
                ["evidence_family"] = family,
                ["image_kind"] = kind,
                ["evidence_purpose"] = purpose,
                ["position_visibility"] = "visible",
                ["binding_refs"] = new JsonArray(refs.Select(value => (JsonNode?)value).ToArray()),
                ["labels"] = new JsonArray(label)
            });
        }

        Image("model_images/isometric.png", "model_overview", "model_isometric_view", "整体外观", model.Components.Select(c => c.Id), model.Name);
        foreach (var component in model.Components.Where(component => !component.Standard))
        {
            Image(PartImage(component), "part_all_face_surface", "part_all_face_view", "零件全部表面", new[] { component.Id }, component.Name);
            Image(HighlightImage(component), "part_all_face_surface", "assembly_component_highlight", "零件在装配体中的位置", new[] { component.Id }, component.Name);
            foreach (var face in component.Faces.Where(face => face.Role.Length > 0))
            {
                Image(FeatureImage(component, face), "part_feature_surface", "part_feature_highlight_view", face.Role,
                    new[] { component.Id, $"{component.Id}_f{face.Index}" }, component.Name + " " + face.Role);
            }
        }
        foreach (var contact in model.Contacts)
        {
            Image(InterfaceImage(contact), "assembly_physical_interface", "assembly_interface_view", "接触配合面",
                new[] { contact.Id, contact.A.Id, contact.B.Id }, $"{contact.A.Name}{contact.FaceA.Role}与{contact.B.Name}{contact.FaceB.Role}");
        }
        foreach (var group in model.Groups)
        {
            Image(GroupImage(group), "assembly_physical_interface", "functional_group_overview", group.Function, group.Components.Prepend(group.Id), group.Name);
            foreach (var component in group.Components.Select(model.Component).Where(component => !component.Standard))
            {
                Image($"functional_group_evidence/{group.Id}/all_face_highlights/{component.Id}.png", "part_all_face_surface", "part_all_face_view",
                    "功能组内零件全部表面", new[] { component.Id, group.Id }, component.Name);
            }
        }

        File.WriteAllText(Path.Combine(outputDir, "evidence_image_manifest.json"), new JsonObject { ["images"] = images }.ToJsonString(Json));
        status.Stage("completed", $"{images.Count} images");
    }

    private static JsonObject SectionReport(StandInAssembly model) => new()
    {
        ["Path"] = model.Path,
        ["AssemblyName"] = model.Name,
        ["Components"] = new JsonArray(model.Components.Select(component => (JsonNode?)new JsonObject
        {
            ["Id"] = component.Id,
            ["Name"] = component.Name,
            ["Standard"] = component.Standard,
            ["FaceCount"] = component.Faces.Count
        }).ToArray()),
        ["AssemblyFaceContacts"] = new JsonArray(model.Contacts.Select(contact => (JsonNode?)new JsonObject
        {
            ["Id"] = contact.Id,
            ["ContactKind"] = contact.Kind,
            ["ComponentA"] = contact.A.Name,
            ["ComponentB"] = contact.B.Name,
            ["FaceA"] = contact.FaceA.Index,
            ["FaceB"] = contact.FaceB.Index,
            ["FaceKindA"] = contact.FaceA.Surface,
            ["FaceKindB"] = contact.FaceB.Surface,
            ["RadiusAmm"] = contact.FaceA.Surface == "cylinder" ? contact.FaceA.DiameterMm / 2 : null,
            ["RadiusBmm"] = contact.FaceB.Surface == "cylinder" ? contact.FaceB.DiameterMm / 2 : null,
            ["GapMm"] = contact.GapMm,
            ["OverlapMeasureMm2"] = contact.OverlapMm2,
            ["Confidence"] = contact.GapMm <= 0.05 ? 0.95 : 0.6,
            ["VerificationStatus"] = contact.GapMm <= 0.05 ? "verified_contact" : "near_contact",
            ["Evidence"] = $"{contact.A.Name}{contact.FaceA.Role}与{contact.B.Name}{contact.FaceB.Role}，间隙{contact.GapMm:0.####}毫米",
            ["CenterA"] = contact.FaceA.Center?.DeepClone(),
            ["CenterB"] = contact.FaceB.Center?.DeepClone(),
            ["AxisA"] = contact.FaceA.Axis?.DeepClone(),
            ["AxisB"] = contact.FaceB.Axis?.DeepClone(),
            ["BBoxA"] = contact.FaceA.BBox?.DeepClone(),
            ["BBoxB"] = contact.FaceB.BBox?.DeepClone(),
            ["SurfaceProcessRoleA"] = contact.FaceA.Process,
            ["SurfaceProcessRoleB"] = contact.FaceB.Process
        }).ToArray()),
        ["AssemblyMates"] = new JsonArray(model.Mates.Select(mate => (JsonNode?)new JsonObject
        {
            ["Id"] = mate.Id,
            ["ComponentA"] = model.Component(mate.A).Name,
            ["ComponentB"] = model.Component(mate.B).Name,
            ["MateName"] = mate.Name,
            ["MateTypeName"] = mate.Type
        }).ToArray())
    };
}
