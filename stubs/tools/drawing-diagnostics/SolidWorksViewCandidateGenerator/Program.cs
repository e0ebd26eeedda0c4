// Stand-in for the SolidWorks-side SolidWorksViewCandidateGenerator. It works on the drawing active
// in the stand-in SolidWorks session (ActiveDrawing) for the stand-in model given by --model: it
// exports candidate main views in every orientation, places the best-ranked one as the main view,
// places projected and section views, moves views so that they line up with the student's, and
// exports the active drawing as a stand-in DWG — each step computed from the model's faces and the
// files the earlier steps wrote.
using System.Globalization;
using System.Text.Json.Nodes;

var options = ToolArgs.Parse(args);
try
{
    var model = StandInAssembly.Load(options.Require("model"));
    var outputDir = Path.GetFullPath(options.Require("output-dir"));
    Directory.CreateDirectory(outputDir);
    var drawing = ActiveDrawing.Load();
    if (drawing.ModelPath != model.Path)
    {
        drawing = new ActiveDrawing { ModelPath = model.Path };
    }

    JsonObject result;
    if (options.Flag("export-candidate-dwgs-sequential"))
    {
        var candidates = new JsonArray();
        foreach (var orientation in ModelProjection.Orientations)
        {
            var dwg = Path.Combine(outputDir, "candidates", orientation + ".dwg");
            var view = new SheetView("agent4_candidate_" + orientation, orientation, "main", 210, 148.5);
            ModelProjection.Save(dwg, ModelProjection.ExportDrawing(model, new[] { view }));
            candidates.Add(new JsonObject { ["id"] = orientation, ["orientation"] = orientation, ["view_name"] = view.Name, ["dwg_path"] = dwg });
        }
        drawing.Views.Clear();
        result = new JsonObject { ["model_path"] = model.Path, ["candidates"] = candidates };
        Write(outputDir, "candidate-views.json", result);
    }
    else if (options.Flag("place-main-view"))
    {
        var best = JsonNode.Parse(File.ReadAllText(options.Require("ranking-json")))!["ranking"]![0]!;
        var orientation = (string)best["orientation"]!;
        drawing.Views = new List<SheetView> { new("agent4_main_view", orientation, "main", 150, 180) };
        result = new JsonObject { ["orientation_name"] = "agent4_main_view", ["candidate_id"] = (string?)best["candidate_id"], ["orientation"] = orientation, ["score"] = best["score"]?.DeepClone() };
        Write(outputDir, "candidate-result.json", result);
    }
    else if (options.Flag("export-active-drawing-dwg"))
    {
        var dwg = Path.GetFullPath(options.Require("dwg"));
        ModelProjection.Save(dwg, ModelProjection.ExportDrawing(model, drawing.Views));
        result = new JsonObject { ["dwg"] = dwg, ["views"] = new JsonArray(drawing.Views.Select(view => (JsonNode?)view.Name).ToArray()) };
        Write(outputDir, "export-result.json", result);
    }
    else if (options.Flag("align-main-view-origin"))
    {
        var student = Center(JsonNode.Parse(File.ReadAllText(options.Require("student-signature")))!["bounds"]!);
        var reference = Center(JsonNode.Parse(File.ReadAllText(options.Require("reference-signature")))!["bounds"]!);
        var name = options.Get("main-view-orientation-name", "agent4_main_view");
        drawing.Move(name, student.X - reference.X, student.Y - reference.Y);
        result = new JsonObject { ["view"] = name, ["dx"] = student.X - reference.X, ["dy"] = student.Y - reference.Y };
        Write(outputDir, "main-view-origin-alignment.json", result);
    }
    else if (options.Flag("place-projected-view"))
    {
        var main = drawing.View(options.Require("main-view-orientation-name"));
        var name = options.Require("projected-view-name");
        var direction = options.Require("projected-view-direction");
        var view = new SheetView(name, ModelProjection.Projected(main.Orientation, direction), "projected",
            double.Parse(options.Require("projected-view-x-m"), CultureInfo.InvariantCulture) * 1000,
            double.Parse(options.Require("projected-view-y-m"), CultureInfo.InvariantCulture) * 1000);
        drawing.Views.RemoveAll(existing => existing.Name == name);
        drawing.Views.Add(view);
        result = new JsonObject { ["view"] = name, ["orientation"] = view.Orientation, ["center_mm"] = new JsonArray(view.CenterX, view.CenterY) };
        Write(outputDir, "projected-view.json", result);
    }
    else if (options.Flag("align-orthographic-views-to-regions"))
    {
        var kind = options.Require("projected-view-direction") == "right" ? "right_of_main_view_candidate" : "bottom_view_candidate";
        var student = Center(Region(options.Require("student-view-regions"), region => (string?)region["kind"] == kind)["bounds"]!);
        var reference = Center(Region(options.Require("reference-view-regions"), region => (string?)region["kind"] == kind)["bounds"]!);
        var (dx, dy) = options.Require("alignment-axis") == "x" ? (student.X - reference.X, 0d) : (0d, student.Y - reference.Y);
        drawing.Move(options.Require("projected-view-name"), dx, dy);
        result = new JsonObject { ["view"] = options.Get("projected-view-name"), ["dx"] = dx, ["dy"] = dy };
        Write(outputDir, "orthographic-alignment.json", result);
    }
    else if (options.Flag("place-section-views"))
    {
        var main = drawing.View(options.Require("main-view-orientation-name"));
        var placed = new JsonArray();
        foreach (var symbol in JsonNode.Parse(File.ReadAllText(options.Require("section-cut-symbols")))!.AsArray())
        {
            var letter = (string)symbol!["letter"]!;
            var label = symbol["label_position"]!.AsArray();
            var view = new SheetView("agent4_section_" + letter.ToLowerInvariant(), ModelProjection.Projected(main.Orientation, "right"), "section",
                (double)label[0]! + 6, (double)label[1]! - 30, $"{letter}-{letter}");
            drawing.Views.RemoveAll(existing => existing.Name == view.Name);
            drawing.Views.Add(view);
            placed.Add(view.Name);
        }
        result = new JsonObject { ["section_views"] = placed };
        Write(outputDir, "section-views.json", result);
    }
    else if (options.Flag("align-section-views-to-regions"))
    {
        var moved = new JsonArray();
        foreach (var studentRegion in Regions(options.Require("student-view-regions")).Where(region => (string?)region["kind"] == "section_view"))
        {
            var label = (string?)studentRegion["label"] ?? "";
            var view = drawing.Views.FirstOrDefault(view => view.Kind == "section" && view.Label == label);
            var reference = Regions(options.Require("reference-view-regions")).FirstOrDefault(region => (string?)region["kind"] == "section_view" && (string?)region["label"] == label);
            if (view is null || reference is null) continue;
            var (s, r) = (Center(studentRegion["bounds"]!), Center(reference["bounds"]!));
            drawing.Move(view.Name, s.X - r.X, s.Y - r.Y);
            moved.Add(new JsonObject { ["view"] = view.Name, ["dx"] = s.X - r.X, ["dy"] = s.Y - r.Y });
        }
        result = new JsonObject { ["aligned"] = moved };
        Write(outputDir, "section-alignment.json", result);
    }
    else
    {
        throw new ArgumentException("no mode given");
    }

    drawing.Save();
    Console.WriteLine(result.ToJsonString());
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine("SolidWorksViewCandidateGenerator: " + ex.Message);
    return 1;
}

static (double X, double Y) Center(JsonNode box) =>
    (((double)box["min_x"]! + (double)box["max_x"]!) / 2, ((double)box["min_y"]! + (double)box["max_y"]!) / 2);

static IEnumerable<JsonObject> Regions(string path) =>
    JsonNode.Parse(File.ReadAllText(path))!["regions"]!.AsArray().Select(region => region!.AsObject());

static JsonObject Region(string path, Func<JsonObject, bool> match) =>
    Regions(path).FirstOrDefault(match) ?? throw new InvalidOperationException("no matching view region in " + path);

static void Write(string dir, string file, JsonNode node) => File.WriteAllText(Path.Combine(dir, file), node.ToJsonString(ActiveDrawing.Json));
