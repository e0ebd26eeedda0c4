/*
 * Integration tests for the /api/dwg-draft endpoints, run through TestHost, plus direct calls to
 * DwgLineUse and DimensionalToleranceParser. The endpoint tests cover these areas: the
 * installation lookup, bridge liveness judged by the heartbeat file's write time, entity and
 * category counts from a sample drawing, the job handoff through files in the bridge folder,
 * reading back the latest extraction, and refusal of bad paths. Several tests delete and recreate
 * BridgeDir under TestHost.RuntimeDir, so they share that folder's state.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed class DwgDraftTests
{
    private const string Api = "/api/dwg-draft";
    private static readonly string Drawing = TestHost.Sample("shaft-part.dwg");
    /// <summary>
    /// The bridge folder as these tests use it: heartbeat.json marks a bridge as present, jobs
    /// receives request files and results receives the answers.
    /// </summary>
    private static readonly string BridgeDir = Path.Combine(TestHost.RuntimeDir, "dwg-draft", "bridge");

    /// <summary>
    /// Single throws if the category is absent or listed twice, so a missing category fails the
    /// test instead of reading as zero.
    /// </summary>
    private static int Count(JsonElement result, string category) =>
        result.GetProperty("category_files").EnumerateArray().Single(file => file.GetProperty("category").GetString() == category).GetProperty("item_count").GetInt32();

    [Fact]
    public async Task Installation_fails_where_there_is_no_windows_registry()
    {
        // The test expects the server to fail this lookup with 500 on a host without a Windows
        // registry.
        Assert.Equal(500, (await TestHost.GetAsync(Api + "/installation")).Status);
    }

    [Fact]
    public async Task Bridge_is_alive_only_with_a_fresh_heartbeat()
    {
        // Removing the folder first means the first probe finds no heartbeat file at all.
        if (Directory.Exists(BridgeDir)) Directory.Delete(BridgeDir, true);
        Assert.False((await TestHost.GetAsync(Api + "/bridge")).Body.GetProperty("alive").GetBoolean());
        Directory.CreateDirectory(BridgeDir);
        var heartbeat = Path.Combine(BridgeDir, "heartbeat.json");
        // A freshly written file has a current write time, so the next probe reports alive and
        // echoes the file's JSON under heartbeat.
        File.WriteAllText(heartbeat, """{"machine":"cad-pc","pid":42}""");
        try
        {
            var alive = (await TestHost.GetAsync(Api + "/bridge")).Body;
            Assert.True(alive.GetProperty("alive").GetBoolean());
            Assert.Equal("cad-pc", alive.GetProperty("heartbeat").GetProperty("machine").GetString());
            // Only the write time changes, backdated one minute, and that alone makes the bridge
            // dead: the freshness window is under a minute and ignores the content.
            File.SetLastWriteTimeUtc(heartbeat, DateTime.UtcNow.AddMinutes(-1));
            Assert.False((await TestHost.GetAsync(Api + "/bridge")).Body.GetProperty("alive").GetBoolean());
        }
        finally
        {
            // Only the heartbeat is removed; the empty bridge folder stays behind.
            File.Delete(heartbeat);
        }
    }

    [Fact]
    public async Task Extract_reports_the_entities_and_categories_computed_from_the_drawing()
    {
        var (status, body) = await TestHost.PostAsync(Api + "/extract", new { drawing_path = Drawing, use_bridge = false });
        Assert.Equal(200, status);
        // These counts are fixed by the sample file: 36 entities, 20 of them lines. The category
        // counts shown add up to 30, so other entities fall outside these five categories.
        Assert.Equal(36, body.GetProperty("entity_count").GetInt32());
        Assert.Equal(20, body.GetProperty("type_counts").GetProperty("ac_db_line").GetInt32());
        Assert.Equal(3, Count(body, "dimensional-tolerances"));
        Assert.Equal(1, Count(body, "roughness"));
        Assert.Equal(1, Count(body, "datums"));
        Assert.Equal(1, Count(body, "geometric-tolerances"));
        Assert.Equal(24, Count(body, "geometry"));
        // Each category file must also exist on disk, not just be named in the response.
        Assert.All(body.GetProperty("category_files").EnumerateArray(), file => Assert.True(file.GetProperty("exists").GetBoolean()));

        // The extractor reports each entity it has no reader for on stderr: far more than a pipe holds.
        var noisy = Path.Combine(TestHost.RuntimeDir, "tests", "dwg", "noisy.dwg");
        Directory.CreateDirectory(Path.GetDirectoryName(noisy)!);
        // The file has a .dwg name but JSON content: 3000 entities of one object name, with hex
        // handles from "200" (0x200 + 0) up to "DB7" (0x200 + 2999).
        File.WriteAllText(noisy, new JsonObject
        {
            ["type"] = "drawing",
            ["entities"] = new JsonArray(Enumerable.Range(0, 3000).Select(i => (JsonNode?)new JsonObject { ["object_name"] = "AcDbProxyEntity", ["handle"] = (0x200 + i).ToString("X") }).ToArray())
        }.ToJsonString());
        // WaitAsync turns a hung request into a TimeoutException after two minutes instead of a
        // test that never ends.
        var (noisyStatus, noisyBody) = await TestHost.PostAsync(Api + "/extract", new { drawing_path = noisy, use_bridge = false }).WaitAsync(TimeSpan.FromMinutes(2));
        Assert.Equal(200, noisyStatus);
        Assert.Equal(3000, Count(noisyBody, "unknown-entities"));
    }

    [Fact]
    public async Task Open_goes_through_a_live_bridge_and_reads_the_manifest_it_names()
    {
        if (Directory.Exists(BridgeDir)) Directory.Delete(BridgeDir, true);
        Directory.CreateDirectory(BridgeDir);
        // An empty object is enough for the heartbeat here; the fresh write is what the bridge
        // check needs.
        File.WriteAllText(Path.Combine(BridgeDir, "heartbeat.json"), "{}");
        var outputDir = Path.Combine(TestHost.RuntimeDir, "tests", "dwg", "bridge-output");
        try
        {
            // The call is started but not awaited, because /open waits for a bridge answer that
            // this test writes itself further down. The padded seed mode checks that the value
            // reaches the job file with its spaces kept.
            var open = TestHost.PostAsync(Api + "/open", new { drawing_path = Drawing, output_dir = outputDir, main_view_seed_mode = "  keep  " });
            var request = await WaitForFile(Path.Combine(BridgeDir, "jobs"), "*.request.json");
            var job = JsonNode.Parse(File.ReadAllText(request))!;
            Assert.Equal("  keep  ", (string?)job["main_view_seed_mode"]);
            var extractor = Path.Combine(TestHost.Root, "tools", "drawing-diagnostics", "AutoCadDwgExtractor", "bin", "Debug", "net10.0", "AutoCadDwgExtractor.dll");
            // The test plays the bridge by running the extractor on the job's paths, capped at 10
            // entities. The extractor must already be built in Debug for net10.0 at this path.
            using (var process = Process.Start("dotnet", new[] { extractor, "--drawing-path", (string)job["drawing_path"]!, "--output-dir", (string)job["output_dir"]!, "--max-entities", "10" }))
            {
                await process.WaitForExitAsync();
            }
            // The result is named after job_id and points back to outputDir, where the pending
            // /open reads the manifest; entity_count is therefore 10 from the cap, not the
            // sample's 36.
            var resultPath = Path.Combine(BridgeDir, "results", (string)job["job_id"]! + ".result.json");
            File.WriteAllText(resultPath, new JsonObject { ["ok"] = true, ["job_id"] = (string)job["job_id"]!, ["output_dir"] = outputDir }.ToJsonString());

            var (status, body) = await open;
            Assert.Equal(200, status);
            Assert.Equal("AutoCAD COM bridge extractor", body.GetProperty("source").GetString());
            Assert.Equal(10, body.GetProperty("entity_count").GetInt32());
        }
        finally
        {
            // Deleting the whole folder removes the heartbeat, jobs and results together.
            Directory.Delete(BridgeDir, true);
        }
    }

    /// <summary>
    /// Polls up to 200 times at 100 ms, about 20 seconds, and returns the first match. A folder
    /// that does not exist yet counts as not ready, and running out throws with the pattern and
    /// folder in the message.
    /// </summary>
    private static async Task<string> WaitForFile(string dir, string pattern)
    {
        for (var attempt = 0; attempt < 200; attempt++)
        {
            if (Directory.Exists(dir) && Directory.GetFiles(dir, pattern).FirstOrDefault() is { } file) return file;
            await Task.Delay(100);
        }
        throw new TimeoutException("no " + pattern + " in " + dir);
    }

    [Fact]
    public async Task Latest_extraction_and_its_categories_are_read_back()
    {
        // A cap of 33, below the sample's 36, shows that the manifest read back comes from this
        // run.
        await TestHost.PostAsync(Api + "/extract", new { drawing_path = Drawing, max_entities = 33, use_bridge = false });
        var latest = (await TestHost.GetAsync(Api + "/latest-extraction")).Body;
        Assert.True(latest.GetProperty("found").GetBoolean());
        Assert.Equal(33, latest.GetProperty("manifest").GetProperty("entity_count").GetInt32());
        // The upper-case name still finds the roughness category, whose first item reads Ra 0.8.
        var (status, roughness) = await TestHost.GetAsync(Api + "/latest-extraction/category/ROUGHNESS");
        Assert.Equal(200, status);
        Assert.Equal("Ra 0.8", roughness.GetProperty("data")[0].GetProperty("text").GetString());
        // An unknown category gives 404 together with the names of the categories that do exist.
        var (missingStatus, missing) = await TestHost.GetAsync(Api + "/latest-extraction/category/no-such-category");
        Assert.Equal(404, missingStatus);
        Assert.Contains("dimensional-tolerances", missing.GetProperty("available_categories").EnumerateArray().Select(c => c.GetString()));
    }

    [Fact]
    public async Task Extract_refuses_an_empty_path_and_a_missing_file()
    {
        // A path of one space is refused as empty; the test checks the detail text, not a status.
        var empty = await TestHost.PostAsync(Api + "/extract", new { drawing_path = " " });
        Assert.Contains("drawing_path 不能为空", empty.Body.GetProperty("detail").GetString());
        // The missing-file check goes through /open, and the suffix makes the sample path not
        // exist.
        var missing = await TestHost.PostAsync(Api + "/open", new { drawing_path = Drawing + ".missing" });
        Assert.Contains("DWG 文件不存在", missing.Body.GetProperty("detail").GetString());
    }

    [Fact]
    public void Line_use_reads_rows_with_any_key_casing_and_falls_back_from_bbox_to_endpoints()
    {
        // Keys mix PascalCase (ObjectName, LineWeight) with snake_case (line_type,
        // component_name), and there is no bbox.
        var row = JsonDocument.Parse("""
            {"ObjectName":"AcDbLine","Handle":"1F","LineWeight":50,"line_type":"CENTER","component_name":"齿轮轴",
             "start":[10,5,0],"end":[0,5,0]}
            """).RootElement;
        var line = DwgLineUse.FromElement(row, "geometry", 3)!;
        Assert.Equal("line", line.Kind);
        Assert.Equal(50, line.Lineweight);
        Assert.Equal("CENTER", line.Linetype);
        Assert.Equal("齿轮轴", line.OwnershipText);
        // Start (10,5) to end (0,5) points along 180°, yet AngleDeg is 0, so the direction is
        // folded into one half-turn; the line y = 5 lies 5 from the origin along its normal.
        Assert.Equal(0, line.AngleDeg);
        Assert.Equal(5, line.NormalOffset, 6);
        // Without a bbox the bounds come from the endpoints, sorted into min (0,5) and max (10,5);
        // a box of zero height still counts as valid.
        Assert.Equal(new DwgEntityBounds(0, 5, 10, 5), line.Bounds);
        Assert.True(line.Bounds.IsValid);

        // When a bbox is given the bounds come from it, width 5 − 1 = 4, and a circle's start
        // point is its center.
        var circle = DwgLineUse.FromElement(JsonDocument.Parse("""{"object_name":"AcDbCircle","center":[3,4],"bbox":{"min_x":1,"min_y":2,"max_x":5,"max_y":6}}""").RootElement, "geometry", 0)!;
        Assert.Equal("circle", circle.Kind);
        Assert.Equal((3d, 4d), (circle.StartX, circle.StartY));
        Assert.Equal(4, circle.Bounds.Width);

        Assert.Equal("spline", DwgLineUse.FromElement(JsonDocument.Parse("""{"object_name":"AcDbSpline","start":[0,0],"end":[8,3]}""").RootElement, "geometry", 2)!.Kind);

        // A row with only an object name has invalid bounds, which serialize with a null min_x,
        // while start is written as [0,0].
        var bare = DwgLineUse.FromElement(JsonDocument.Parse("""{"object_name":"AcDbText"}""").RootElement, "annotations", 1)!;
        Assert.False(bare.Bounds.IsValid);
        Assert.Null(bare.ToJson()["geometry"]!["bbox"]!["min_x"]);
        Assert.Contains("\"start\":[0,0]", bare.ToJson().ToJsonString());
    }

    [Fact]
    public void Tolerance_parser_reads_fits_explicit_deviations_and_symmetric_tolerances()
    {
        // The Φ prefix gives a diameter of nominal size 35; with both H7 and k6 present, the fit
        // is a hole-and-shaft pair.
        var fit = DimensionalToleranceParser.Parse("Φ35H7/k6");
        Assert.Equal("diameter", fit["dimension_kind"]);
        Assert.Equal(35d, fit["nominal_size_mm"]);
        Assert.Equal("hole_and_shaft_pair", fit["fit_completeness"]);
        Assert.Equal("H7", fit["hole_tolerance_designation"]);
        Assert.Equal("k6", fit["shaft_tolerance_designation"]);

        // In the stacked form \S upper ^ lower ; the first number becomes the upper deviation and
        // the second the lower.
        var stacked = DimensionalToleranceParser.Parse(@"50(\S+0.025^-0.010;)");
        Assert.Equal((0.025, -0.010), ((double?)stacked["upper_deviation_mm"], (double?)stacked["lower_deviation_mm"]));
        Assert.Equal("explicit_upper_lower", stacked["deviation_source"]);

        // A decimal comma is accepted: ±0,1 becomes +0.1 and −0.1.
        var symmetric = DimensionalToleranceParser.Parse("60±0,1", measurement: 60);
        Assert.Equal((0.1, -0.1), ((double?)symmetric["upper_deviation_mm"], (double?)symmetric["lower_deviation_mm"]));

        // For R5 the interface diameter is 2 × 5 = 10, and the h9 class adds a warning because it
        // sits on a radius.
        var radius = DimensionalToleranceParser.Parse("R5h9");
        Assert.Equal(10d, radius["interface_diameter_mm"]);
        Assert.Contains("fit_designation_applied_to_radius_dimension", (List<string>)radius["parse_warnings"]!);
        // A plain R5 from a radial dimension object has no fit and no warnings.
        var plainRadius = DimensionalToleranceParser.Parse("R5", "R5", 5, "AcDbRadialDimension");
        Assert.Equal("none", plainRadius["fit_completeness"]);
        Assert.Empty((List<string>)plainRadius["parse_warnings"]!);
        // Plain R5 and a bare 157 are not taken as tolerances, while a stacked deviation code is,
        // even with an empty second argument.
        Assert.False(DimensionalToleranceParser.LooksLikeTolerance("R5", "R5"));
        Assert.False(DimensionalToleranceParser.LooksLikeTolerance("", "157"));
        Assert.True(DimensionalToleranceParser.LooksLikeTolerance(@"\S+0.1^0;", ""));
    }
}
