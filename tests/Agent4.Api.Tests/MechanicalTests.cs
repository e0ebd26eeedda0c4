/*
 * Integration tests for /api/mechanical-diagnostics on a sample assembly. They cover evidence
 * extraction, the bridge to a semantic graph, full and background diagnosis, re-judging or loading
 * an existing run, retrieval previews, image serving and input refusals. The full diagnosis is run
 * once and shared through Diagnosed. Tests that only read it await that task, while tests that
 * edit files first copy its output folder with CopyOfDiagnosedRun so the shared run stays
 * unchanged. Many checks read the run's JSON and markdown files from disk, not only the response
 * body.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed class MechanicalTests
{
    private const string Api = "/api/mechanical-diagnostics";
    private static readonly string Model = TestHost.Sample("high-speed-shaft-support.SLDASM");

    // One full diagnosis of the sample assembly, shared by the tests that start from a finished run.
    private static readonly Lazy<Task<JsonElement>> Diagnosed = new(async () =>
    {
        // Lazy runs the POST on first access only; every later await gets the same body, and if
        // the status check fails, each test awaiting it fails with the same exception. The
        // relative output_dir is resolved by the server, and the resolved folder comes back in
        // output_dir.
        var (status, body) = await TestHost.PostAsync(Api + "/diagnose", new { model_path = Model, output_dir = "tests/mechanical/diagnosed" });
        Assert.Equal(200, status);
        return body;
    });

    /// <summary>A copy of the finished run's folder, for tests that change its files.</summary>
    private static async Task<string> CopyOfDiagnosedRun(string name)
    {
        // The copy starts from the folder the shared run reports, and an old target is deleted
        // first so leftovers from an earlier run cannot mix in.
        var source = (await Diagnosed.Value).GetProperty("output_dir").GetString()!;
        var target = Path.Combine(TestHost.RuntimeDir, "tests", "mechanical", name);
        if (Directory.Exists(target)) Directory.Delete(target, true);
        // Files keep their relative paths and subfolders are created as needed, so the copy has
        // the layout the endpoints expect.
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        return target;
    }

    /// <summary>
    /// The ! only silences the nullable warning: a JSON null element would come back as null.
    /// </summary>
    private static IEnumerable<string> Strings(JsonElement array) => array.EnumerateArray().Select(item => item.GetString()!);

    [Fact]
    public async Task Usage_serves_the_usage_document()
    {
        var (status, body) = await TestHost.GetAsync(Api + "/usage");
        Assert.Equal(200, status);
        // The usage markdown must mention the retrieve-existing route.
        Assert.Contains("/diagnose/retrieve-existing", body.GetProperty("markdown").GetString());
    }

    [Fact]
    public async Task Evidence_extracts_the_section_report_and_images_of_the_model()
    {
        var (status, body) = await TestHost.PostAsync(Api + "/evidence", new { model_path = Model, output_dir = "tests/mechanical/evidence" });
        Assert.Equal(200, status);
        Assert.True(body.GetProperty("ok").GetBoolean());
        // Three artifacts are expected. The report on disk records the model path as given, and
        // its first assembly contact is a cylindrical fit with a 0.01 mm gap.
        Assert.Equal(3, body.GetProperty("artifacts").GetArrayLength());
        var outputDir = body.GetProperty("output_dir").GetString()!;
        var report = JsonNode.Parse(File.ReadAllText(Path.Combine(outputDir, "section_brep_report.json")))!;
        Assert.Equal(Model, (string?)report["Path"]);
        var fit = report["AssemblyFaceContacts"]![0]!;
        Assert.Equal("cylindrical_fit", (string?)fit["ContactKind"]);
        Assert.Equal(0.01, (double)fit["GapMm"]!);
        // Each contact gets an image under physical_interfaces, here contact_1.png.
        Assert.True(File.Exists(Path.Combine(outputDir, "physical_interfaces", "contact_1.png")));
    }

    [Fact]
    public async Task Bridge_writes_the_semantic_graph_unless_told_not_to_use_the_AI()
    {
        var (status, body) = await TestHost.PostAsync(Api + "/bridge", new { model_path = Model, output_dir = "tests/mechanical/bridge" });
        Assert.Equal(200, status);
        // With the AI allowed, the graph file is among the artifacts; with no_ai the run writes
        // prompt.md and no graph.
        Assert.Contains("mechanical_semantic_graph.json", body.GetProperty("artifacts").EnumerateArray().Select(a => a.GetProperty("relative_path").GetString()));
        var noAi = await TestHost.PostAsync(Api + "/bridge", new { model_path = Model, output_dir = "tests/mechanical/bridge-no-ai", no_ai = true });
        var artifacts = noAi.Body.GetProperty("artifacts").EnumerateArray().Select(a => a.GetProperty("relative_path").GetString()).ToList();
        Assert.Contains("prompt.md", artifacts);
        Assert.DoesNotContain("mechanical_semantic_graph.json", artifacts);
    }

    [Fact]
    public async Task Diagnose_retrieves_rules_per_unit_and_parses_the_AI_judgement()
    {
        var body = await Diagnosed.Value;
        Assert.True(body.GetProperty("ok").GetBoolean());
        Assert.Contains("## 功能组设计判定", body.GetProperty("final_report_markdown").GetString());
        // Single requires exactly one final issue located at the shoulder face component_1_f2,
        // citing 18.1.1 with the judgement 触犯 and a feature-highlight image first.
        var shoulder = body.GetProperty("final_issues").EnumerateArray()
            .Single(issue => issue.GetProperty("location").GetString()!.EndsWith("component_1_f2"));
        Assert.Equal("18.1.1", shoulder.GetProperty("rule_id").GetString());
        Assert.Equal("触犯", shoulder.GetProperty("judgement").GetString());
        Assert.Contains("feature_highlights", shoulder.GetProperty("evidence_images")[0].GetProperty("file_path").GetString());
        // 19.1.1 only has to appear among retrieved_issues, not in final_issues.
        Assert.Contains(body.GetProperty("retrieved_issues").EnumerateArray(), issue => issue.GetProperty("rule_id").GetString() == "19.1.1");
        // The assembly package covers chapters 19 to 24: the cover's flange joint meets a chapter-20 rule.
        Assert.Contains(body.GetProperty("final_issues").EnumerateArray(), issue => issue.GetProperty("rule_id").GetString() == "20.1.1"
            && issue.GetProperty("location").GetString()!.EndsWith("contact_5"));
    }

    [Fact]
    public async Task A_unit_the_AI_finds_clean_adds_no_block_and_no_failure()
    {
        // The housing boss's only candidate, 18.2.2, shares too little with its facts for the stand-in.
        var body = await Diagnosed.Value;
        // The overall status stays ok although one unit was found to have no violation.
        Assert.Equal("ok", body.GetProperty("final_status").GetString());
        // The per-unit AI response for the internal-parts group is read from disk, and the unit
        // for component_4_f2 must carry the message no violated rule.
        var stage = JsonNode.Parse(File.ReadAllText(Path.Combine(body.GetProperty("output_dir").GetString()!, "final_judgement_group_internal_parts", "final_ai_diagnostic_response.json")))!;
        var boss = stage["units"]!.AsArray().Single(unit => ((string?)unit!["unit_key"])!.Contains("component_4_f2"))!;
        Assert.Equal("no violated rule", (string?)boss["message"]);
        // Neither its candidate rule nor the text 未发现 may appear in the final report.
        Assert.DoesNotContain("18.2.2", body.GetProperty("final_report_markdown").GetString());
        Assert.DoesNotContain("未发现", body.GetProperty("final_report_markdown").GetString());
    }

    [Fact]
    public async Task Background_diagnosis_is_polled_to_completion()
    {
        var (status, job) = await TestHost.PostAsync(Api + "/diagnose/start", new { model_path = Model, output_dir = "tests/mechanical/job" });
        Assert.Equal(200, status);
        var id = job.GetProperty("job_id").GetString();
        JsonElement polled = default;
        // Polls up to 300 times at 200 ms, about a minute, leaving early on completed or failed; a
        // job still running at the end fails the completed check.
        for (var attempt = 0; attempt < 300; attempt++)
        {
            polled = (await TestHost.GetAsync($"{Api}/diagnose/status/{id}")).Body;
            if (polled.GetProperty("status").GetString() is "completed" or "failed") break;
            await Task.Delay(200);
        }
        Assert.Equal("completed", polled.GetProperty("status").GetString());
        // On completion the processed count equals the total count, and the result holds at least
        // one final issue.
        Assert.Equal(polled.GetProperty("total_units").GetInt32(), polled.GetProperty("processed_units").GetInt32());
        Assert.NotEmpty(polled.GetProperty("result").GetProperty("final_issues").EnumerateArray());
        // An unknown job id gives 404.
        Assert.Equal(404, (await TestHost.GetAsync(Api + "/diagnose/status/unknown")).Status);
    }

    [Fact]
    public async Task Existing_run_is_judged_again_or_loaded_without_the_AI()
    {
        var outputDir = await CopyOfDiagnosedRun("existing");
        // Running finalize-existing with max_rules_per_unit = 1 rewrites the copy's candidates
        // file, so no unit keeps more than one candidate.
        var finalized = await TestHost.PostAsync(Api + "/diagnose/finalize-existing", new { output_dir = outputDir, max_rules_per_unit = 1 });
        Assert.Equal(200, finalized.Status);
        Assert.All(JsonNode.Parse(File.ReadAllText(Path.Combine(outputDir, "knowledge_retrieval_candidates.json")))!["units"]!.AsArray(),
            unit => Assert.True(unit!["candidates"]!.AsArray().Count <= 1));

        // A hand-written report for the parser to load. The first block is a full issue. The
        // second cites a rule without a number. The third uses ASCII colons in place of the
        // full-width ones. It is written as UTF-8 without a BOM.
        File.WriteAllText(Path.Combine(outputDir, "final_ai_diagnostic_report.md"), """
            # 机械设计查错结果
            - 判定：触犯
            - 对应禁忌：18.1.1 定位滚动轴承的轴肩不宜过高
            - 问题部位：齿轮轴-1 的轴肩 component_1_f2
            - 为什么错：轴肩直径 48 mm 大于内圈外径
            - 建议：降低轴肩
            - 判定：需复核
            - 对应禁忌：没有编号的规则
            - 判定: 触犯
            - 对应禁忌: 19.1.1 内圈间隙配合
            - 问题部位: contact_1
            """, new UTF8Encoding(false));
        var loaded = await TestHost.PostAsync(Api + "/diagnose/load-existing", new { output_dir = outputDir });
        Assert.Equal(200, loaded.Status);
        var issues = loaded.Body.GetProperty("final_issues").EnumerateArray().ToList();
        // Only the numbered rules survive, in report order; the unnumbered block yields no issue,
        // and the ASCII-colon block still parses.
        Assert.Equal(new[] { "18.1.1", "19.1.1" }, issues.Select(issue => issue.GetProperty("rule_id").GetString()));
        Assert.Equal("降低轴肩", issues[0].GetProperty("suggestion").GetString());
        // Anchors come from the location line: component_1_f2 is taken and component_3_f2 is not;
        // the last issue's anchors are exactly contact_1.
        Assert.Contains("component_1_f2", Strings(issues[0].GetProperty("related_anchor_ids")));
        Assert.DoesNotContain("component_3_f2", Strings(issues[0].GetProperty("related_anchor_ids")));
        Assert.Equal(new[] { "contact_1" }, Strings(issues[1].GetProperty("related_anchor_ids")));
    }

    [Fact]
    public async Task Evidence_images_of_part_1_leave_out_part_12()
    {
        // A unit whose image names resolve to no image is given the images that score best for it.
        var outputDir = await CopyOfDiagnosedRun("part-12");
        // component_12.png is a byte copy of component_1.png, so the two differ only in name.
        File.Copy(Path.Combine(outputDir, "part_images", "component_1.png"), Path.Combine(outputDir, "part_images", "component_12.png"));
        var graphPath = Path.Combine(outputDir, "mechanical_semantic_graph.json");
        var graph = JsonNode.Parse(File.ReadAllText(graphPath))!;
        var unit = graph["local_semantic_units"]!.AsArray().Single(unit => (string?)unit!["local_id"] == "part_component_1")!;
        // The name is set both on the unit and inside its fact_bundle, so neither place points to
        // a file.
        unit["image_evidence_names"] = new JsonArray("零件全脸图：齿轮轴-1");
        unit["fact_bundle"]!["image_evidence_names"] = new JsonArray("零件全脸图：齿轮轴-1");
        File.WriteAllText(graphPath, graph.ToJsonString());

        var (status, body) = await TestHost.PostAsync(Api + "/diagnose/finalize-existing", new { output_dir = outputDir });
        Assert.Equal(200, status);
        // The first retrieved issue for the component_1 part unit must get component_1.png but not
        // component_12.png, whose name merely begins with component_1.
        var issue = body.GetProperty("retrieved_issues").EnumerateArray().First(issue => issue.GetProperty("unit_key").GetString()!.StartsWith("component_1::part:"));
        var images = issue.GetProperty("evidence_images").EnumerateArray().Select(image => image.GetProperty("file_path").GetString()!).ToList();
        Assert.Contains(images, path => path.EndsWith("component_1.png"));
        Assert.DoesNotContain(images, path => path.EndsWith("component_12.png"));
    }

    [Fact]
    public async Task Retrieval_of_an_existing_run_is_narrowed_to_the_requested_components()
    {
        var outputDir = (await Diagnosed.Value).GetProperty("output_dir").GetString();
        // The shared run is read in place: this request only filters to component_4 and writes no
        // changes the other tests depend on.
        var (status, body) = await TestHost.PostAsync(Api + "/diagnose/retrieve-existing", new { output_dir = outputDir, component_ids = new[] { "component_4" } });
        Assert.Equal(200, status);
        Assert.True(body.GetProperty("ok").GetBoolean());
        // The unedited graph meets the contract, so there are no contract issues.
        Assert.Empty(body.GetProperty("contract_issues").EnumerateArray());
        var units = body.GetProperty("retrieval").GetProperty("units").EnumerateArray().ToList();
        // Every unit returned belongs to component_4, and the report names the filter and shows
        // the score line of 18.2.2.
        Assert.All(units, unit => Assert.Equal("component_4", unit.GetProperty("component_id").GetString()));
        Assert.Contains("Component filter: `component_4`", body.GetProperty("report_markdown").GetString());
        Assert.Contains("18.2.2 score=", body.GetProperty("report_markdown").GetString());
        // Each listed artifact must exist on disk.
        Assert.All(body.GetProperty("artifacts").EnumerateArray(), artifact => Assert.True(artifact.GetProperty("exists").GetBoolean()));
    }

    [Fact]
    public async Task Image_serves_an_evidence_png_under_runtime_only()
    {
        // The URL of the first image of the first final issue is fetched directly and must come
        // back as image/png.
        var url = (await Diagnosed.Value).GetProperty("final_issues")[0].GetProperty("evidence_images")[0].GetProperty("url").GetString();
        var response = await TestHost.Client.GetAsync(url);
        Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
        // The image path is passed as Base64 text; the model's own path is refused with 500, the
        // test name tying this to paths outside runtime.
        var outside = Convert.ToBase64String(Encoding.UTF8.GetBytes(Model));
        Assert.Equal(500, (await TestHost.GetAsync(Api + "/image?path=" + Uri.EscapeDataString(outside))).Status);
    }

    [Fact]
    public async Task Bad_model_paths_and_output_dirs_are_refused()
    {
        // Each refusal is checked by its detail text: a missing model file, a model with an
        // unsupported extension, and a system temp folder as output_dir.
        var missing = await TestHost.PostAsync(Api + "/evidence", new { model_path = Model + ".missing.SLDASM" });
        Assert.Contains("model file not found", missing.Body.GetProperty("detail").GetString());
        var wrongKind = await TestHost.PostAsync(Api + "/diagnose", new { model_path = Path.Combine(TestHost.Root, "README.md") });
        Assert.Contains("unsupported model extension: .md", wrongKind.Body.GetProperty("detail").GetString());
        var outside = await TestHost.PostAsync(Api + "/bridge", new { model_path = Model, output_dir = Path.GetTempPath() });
        Assert.Equal(500, outside.Status);
        Assert.Contains("outside the runtime directory", outside.Body.GetProperty("detail").GetString());
    }

    [Fact]
    public async Task Graph_contract_violations_stop_the_diagnosis_and_are_listed_in_a_retrieval_preview()
    {
        var outputDir = await CopyOfDiagnosedRun("bad-graph");
        var graphPath = Path.Combine(outputDir, "mechanical_semantic_graph.json");
        var graph = JsonNode.Parse(File.ReadAllText(graphPath))!;
        var units = graph["local_semantic_units"]!.AsArray();
        // Unit 0 gets a sentence holding the raw id face_12 and a judgement word; unit 1 loses its
        // primary view, fact bundle, image names and evidence refs.
        units[0]!["retrieval_sentence"] = "face_12 的轴肩高度错误";
        units[1]!["primary_view"] = "";
        units[1]!.AsObject().Remove("fact_bundle");
        units[1]!["image_evidence_names"] = new JsonArray();
        units[1]!["evidence_refs"] = new JsonArray();
        File.WriteAllText(graphPath, graph.ToJsonString());

        // The preview still answers, with ok false and one message for each violation; the asserts
        // match each message by its fixed ending.
        var preview = await TestHost.PostAsync(Api + "/diagnose/retrieve-existing", new { output_dir = outputDir });
        var issues = Strings(preview.Body.GetProperty("contract_issues")).ToList();
        Assert.False(preview.Body.GetProperty("ok").GetBoolean());
        Assert.Contains(issues, issue => issue.EndsWith("retrieval_sentence contains judgement words"));
        Assert.Contains(issues, issue => issue.EndsWith("retrieval_sentence contains raw B-rep ids; use human-readable mechanical semantics instead"));
        Assert.Contains(issues, issue => issue.EndsWith("primary_view is empty"));
        Assert.Contains(issues, issue => issue.EndsWith("image_evidence_names is empty"));

        // finalize-existing refuses the same graph with 500 instead of judging it.
        var finalized = await TestHost.PostAsync(Api + "/diagnose/finalize-existing", new { output_dir = outputDir });
        Assert.Equal(500, finalized.Status);
        Assert.Contains("does not satisfy the mechanical diagnostic retrieval contract", finalized.Body.GetProperty("detail").GetString());
    }

    [Fact]
    public async Task Retrieval_selects_only_rules_above_the_judgement_threshold()
    {
        var body = await Diagnosed.Value;
        var candidates = JsonNode.Parse(File.ReadAllText(body.GetProperty("retrieval_path").GetString()!))!["units"]!.AsArray();
        foreach (var unit in candidates)
        {
            foreach (var candidate in unit!["candidates"]!.AsArray())
            {
                // A kept candidate must score at least 45 unless its breakdown holds an
                // inspection_card_targeted_lookup entry, and each kept candidate is selected for
                // judgement.
                Assert.True((int)candidate!["score"]! >= 45 || candidate["score_breakdown"]!["inspection_card_targeted_lookup"] is not null);
                Assert.True((bool)candidate["selected_for_judgement"]!);
            }
            // Reranked candidates under 45 without that entry must give the reason below judgement
            // threshold.
            Assert.All(unit["reranked_candidates"]!.AsArray().Where(c => (int)c!["score"]! < 45 && c["score_breakdown"]!["inspection_card_targeted_lookup"] is null),
                c => Assert.Equal("below judgement threshold", (string?)c!["selection_reason"]));
        }
        // For the shoulder anchor, 18.1.1 ranks first and no chapter-19 rule is even reranked.
        var shoulderUnit = candidates.Single(unit => (string?)unit!["anchor_id"] == "component_1_f2")!;
        Assert.Equal("18.1.1", (string?)shoulderUnit["candidates"]![0]!["rule_id"]);
        Assert.DoesNotContain(shoulderUnit["reranked_candidates"]!.AsArray(), c => ((string?)c!["rule_id"])!.StartsWith("19."));
    }
}
