/*
 * Exercises the program through TestHost's single shared instance, both over HTTP and by calling
 * services taken from its container. Sessions are created straight in SessionStore by Seed, which
 * skips the session endpoints that need SolidWorks. The same session object is then changed
 * through HTTP and read back directly, so its index, reports and status show what each request
 * did. The knowledge, teaching and SolidWorks endpoints are checked for status codes and payloads.
 * FeatureGrader, the live-state guard and SkillFlow.NormalizeSteps are also checked directly with
 * hand-built steps.
 */
using System.Text.Json;
using Agent4.Api;
using Agent4.Api.Runtime.Diagnostics;

public sealed class TeachingTests
{
    /// <summary>
    /// Ids of the two standards the tests expect in the knowledge base, which is why health and
    /// reload both count 2.
    /// </summary>
    private const string GearShaft = "part-gear-gear-1-high-speed-shaft";
    private const string LowSpeedShaft = "part-shaft-low-speed-shaft";

    /// <summary>
    /// Precondition: standardId must exist in KnowledgeRepository, because the TryGet result is
    /// ignored and the standard is passed on with the null check suppressed.
    /// </summary>
    private static LearningSession Seed(string mode, string standardId)
    {
        TestHost.Service<KnowledgeRepository>().TryGet(standardId, out var standard);
        // Starting the session in the store needs no SolidWorks connection, unlike POST
        // /api/teaching/sessions, which answers 500 in these tests.
        return TestHost.Service<SessionStore>().Start(mode, standard!, TestHost.Service<LessonBuilder>());
    }

    /// <summary>
    /// ToDictionary throws if the same key is given twice, so each argument name may appear only
    /// once.
    /// </summary>
    private static SkillStep Step(string skill, params (string Key, object? Value)[] arguments) =>
        new() { Skill = skill, Arguments = arguments.ToDictionary(a => a.Key, a => a.Value) };

    /// <summary>
    /// When sketch is true, the status also gets the active sketch name 草图1; null circle or
    /// dimension lists become empty lists.
    /// </summary>
    private static SolidWorksDocumentStatus Live(bool sketch, string plane = "", List<SketchCircleInfo>? circles = null, List<SketchDimensionInfo>? dimensions = null) =>
        new(true, true, 0, "part", "零件1", "", sketch, sketch ? "草图1" : "", plane, 0, "", "", new(), circles ?? new(), dimensions ?? new());

    [Fact]
    public async Task Health_counts_the_standards()
    {
        // The count comes from the loaded standards, so it changes if the manifest does.
        var (status, body) = await TestHost.GetAsync("/health");
        Assert.Equal(200, status);
        Assert.Equal(2, body.GetProperty("standard_count").GetInt32());
    }

    [Fact]
    public async Task Reload_rereads_the_manifest()
    {
        var (status, body) = await TestHost.PostAsync("/api/knowledge/reload");
        Assert.Equal(200, status);
        Assert.Equal(2, body.GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Standards_filter_by_query_and_kind()
    {
        Assert.Equal(2, (await TestHost.GetAsync("/api/standards")).Body.GetProperty("items").GetArrayLength());
        // The Chinese title query narrows the list to the low-speed shaft alone, while "shaft"
        // with kind=part matches both standards.
        var byTitle = (await TestHost.GetAsync("/api/standards?query=" + Uri.EscapeDataString("低速"))).Body.GetProperty("items");
        Assert.Equal(LowSpeedShaft, byTitle.EnumerateArray().Single().GetProperty("standard_id").GetString());
        Assert.Equal(2, (await TestHost.GetAsync("/api/standards?kind=part&query=shaft")).Body.GetProperty("items").GetArrayLength());
        Assert.Equal(0, (await TestHost.GetAsync("/api/standards?kind=assembly")).Body.GetProperty("items").GetArrayLength());
    }

    [Fact]
    public async Task Standard_by_id_has_its_steps_and_unknown_ids_are_404()
    {
        var (status, body) = await TestHost.GetAsync("/api/standards/" + GearShaft);
        Assert.Equal(200, status);
        var circle = body.GetProperty("steps")[2];
        Assert.Equal("draw_circle_diameter_mm", circle.GetProperty("skill").GetString());
        Assert.Equal(48, circle.GetProperty("arguments").GetProperty("diameter_mm").GetDouble());
        Assert.Equal(404, (await TestHost.GetAsync("/api/standards/no-such-part")).Status);
    }

    [Fact]
    public async Task Teaching_design_speaks_each_step()
    {
        var (status, body) = await TestHost.GetAsync("/api/teaching/design/" + GearShaft);
        Assert.Equal(200, status);
        Assert.Equal(18, body.GetProperty("steps").GetArrayLength());
        Assert.Contains("直径 48 毫米", body.GetProperty("steps")[2].GetProperty("voice_text").GetString());
    }

    [Fact]
    public async Task Teaching_introduction_reads_plan_faces_and_framework()
    {
        var (status, body) = await TestHost.GetAsync("/api/teaching/introduction/" + LowSpeedShaft);
        Assert.Equal(200, status);
        // Four faces are highlighted in order, and the third has id face-003.
        Assert.Equal(4, body.GetProperty("highlight_targets").GetArrayLength());
        Assert.Equal("face-003", body.GetProperty("highlight_targets")[2].GetProperty("id").GetString());
        // The gear shaft's entry, which mentions 高速齿轮轴 and comes first, is not taken for this part.
        Assert.Contains("知识库零件分类：阶梯轴类零件", body.GetProperty("knowledge_snippets").EnumerateArray().Select(s => s.GetString()));
        Assert.Contains("BOM 关联零件：低速轴、平键", body.GetProperty("source_notes").EnumerateArray().Select(s => s.GetString()));
        // An empty path is the expected value here, not a missing field.
        Assert.Equal("", body.GetProperty("standard_part_path").GetString());
    }

    [Fact]
    public async Task SolidWorks_endpoints_answer_with_the_connection_error()
    {
        // The session is seeded first so that the session-scoped SolidWorks endpoints below get a
        // real id and fail only on the connection.
        var session = Seed("teaching", GearShaft);
        var connect = await TestHost.PostAsync("/api/solidworks/connect");
        Assert.Equal(500, connect.Status);
        Assert.Contains("COM Interop is not supported", connect.Body.GetProperty("detail").GetString());
        Assert.Equal(500, (await TestHost.PostAsync("/api/teaching/sessions", new { standard_id = GearShaft })).Status);
        Assert.Equal(500, (await TestHost.PostAsync("/api/testing/sessions", new { standard_id = GearShaft })).Status);
        // An unknown standard gives 404 rather than the connection 500.
        Assert.Equal(404, (await TestHost.PostAsync("/api/testing/sessions", new { standard_id = "no-such-part" })).Status);
        Assert.Equal(500, (await TestHost.GetAsync("/api/solidworks/active-state")).Status);
        // These two introduction actions answer 404 for the gear shaft rather than the connection
        // 500.
        Assert.Equal(404, (await TestHost.PostAsync($"/api/teaching/introduction/{GearShaft}/open-standard-part")).Status);
        Assert.Equal(404, (await TestHost.PostAsync($"/api/teaching/introduction/{GearShaft}/highlight/face-001")).Status);
        Assert.Equal(500, (await TestHost.PostAsync($"/api/teaching/sessions/{session.SessionId}/poll-active-part")).Status);
        var audit = await TestHost.PostAsync($"/api/teaching/sessions/{session.SessionId}/audit-active-part");
        Assert.Equal(500, audit.Status);
        // Auditing the active part reports a different detail from connect.
        Assert.Contains("SolidWorks is not running", audit.Body.GetProperty("detail").GetString());
    }

    [Fact]
    public async Task Session_is_read_by_id()
    {
        var session = Seed("teaching", LowSpeedShaft);
        var (status, body) = await TestHost.GetAsync("/api/sessions/" + session.SessionId);
        Assert.Equal(200, status);
        // A seeded session starts active, and its first lesson step is titled 新建零件.
        Assert.Equal("active", body.GetProperty("status").GetString());
        Assert.Equal("新建零件", body.GetProperty("lesson_steps")[0].GetProperty("title").GetString());
        Assert.Equal(404, (await TestHost.GetAsync("/api/sessions/unknown")).Status);
    }

    [Fact]
    public async Task Observation_advances_on_the_right_step_only()
    {
        var session = Seed("teaching", LowSpeedShaft);
        var url = $"/api/teaching/sessions/{session.SessionId}/observations";
        // Step 0 expects create_new_part, so this plane sketch is refused and the index stays at
        // 0.
        var wrong = await TestHost.PostAsync(url, new { steps = new[] { new { skill = "create_front_plane_sketch" } } });
        Assert.False(wrong.Body.GetProperty("ok").GetBoolean());
        Assert.Equal(0, session.CurrentStepIndex);
        // The step is given under skillName instead of skill, and the reader still takes it as the
        // skill name.
        var right = await TestHost.PostAsync(url, new { steps = new[] { new { skillName = "create_new_part", name = "零件1" } } });
        Assert.True(right.Body.GetProperty("ok").GetBoolean());
        Assert.Equal(1, session.CurrentStepIndex);
        // Both posts are recorded, the refused one included, giving two reports.
        Assert.Equal(2, session.Reports.Count);
    }

    [Fact]
    public async Task Audit_part_grades_the_last_feature_of_the_part()
    {
        var session = Seed("teaching", GearShaft);
        var part = Path.Combine(TestHost.RuntimeDir, "tests", "empty-part.SLDPRT");
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        // The file holds a JSON part description with no features. The audit still yields a single
        // create_new_part step, which matches lesson step 0 and moves the session to 1.
        File.WriteAllText(part, """{"type":"part","features":[]}""");
        var (status, body) = await TestHost.PostAsync($"/api/teaching/sessions/{session.SessionId}/audit-part", new { part_path = part });
        Assert.Equal(200, status);
        Assert.Equal("create_new_part", body.GetProperty("all_actual_steps").EnumerateArray().Single().GetProperty("skill").GetString());
        Assert.True(body.GetProperty("result").GetProperty("ok").GetBoolean());
        Assert.Equal(1, session.CurrentStepIndex);
    }

    [Fact]
    public async Task Test_submission_grades_steps_or_the_audited_part()
    {
        var fromSteps = Seed("testing", GearShaft);
        var steps = await TestHost.PostAsync($"/api/testing/sessions/{fromSteps.SessionId}/submit",
            new { steps = new object[] { new { skill = "create_new_part" }, new { skill = "create_top_plane_sketch" } } });
        Assert.Equal(200, steps.Status);
        Assert.False(steps.Body.GetProperty("passed").GetBoolean());
        // 5.6 is 1 of the 18 lesson steps as a percentage rounded to one decimal, so only
        // create_new_part counted as right. The session still ends as completed even though it
        // failed.
        Assert.Equal(5.6, steps.Body.GetProperty("score").GetDouble());
        Assert.Equal("completed", fromSteps.Status);

        var fromPart = Seed("testing", GearShaft);
        // The gear shaft part file is read from the test output's data folder and must grade at
        // 100.
        var part = await TestHost.PostAsync($"/api/testing/sessions/{fromPart.SessionId}/submit", new { part_path = TestHost.DataFile("gear-shaft.SLDPRT") });
        Assert.Equal(200, part.Status);
        Assert.True(part.Body.GetProperty("passed").GetBoolean(), part.Body.ToString());
        Assert.Equal(100, fromPart.FinalReport!.Score);
    }

    [Fact]
    public void Grader_checks_method_then_key_parameters_within_tolerance()
    {
        var grader = new FeatureGrader();
        var expected = Step("extrude_boss_mm", ("depth_mm", 45.0), ("end_condition", "midplane"));
        // The depth is 0.004 mm off and still passes. The end condition matches despite different
        // casing, and the extra through_all argument is ignored.
        Assert.True(grader.Compare(0, expected, Step("extrude_boss_mm", ("depth_mm", 45.004), ("end_condition", "MidPlane"), ("through_all", false))).Ok);
        var cut = grader.Compare(0, expected, Step("extrude_cut_mm", ("depth_mm", 45.0)));
        // A different skill yields only the method message; its parameters are not compared.
        Assert.Contains("方法不一致", Assert.Single(cut.Messages));
        var deeper = grader.Compare(0, expected, Step("extrude_boss_mm", ("depth_mm", 45.5), ("end_condition", "midplane")));
        // A 0.5 mm depth difference is outside tolerance and gives one message naming depth_mm.
        Assert.Contains("depth_mm", Assert.Single(deeper.Messages));
        var missing = grader.Compare(0, expected, Step("extrude_boss_mm", ("depth_mm", 45.0)));
        Assert.Contains("缺少参数 end_condition", Assert.Single(missing.Messages));
        // Skill names match in any case, and an expected step with no arguments accepts whatever
        // arguments the actual step has.
        Assert.True(grader.Compare(0, Step("exit_sketch"), Step("EXIT_SKETCH", ("anything", 1.0))).Ok);
    }

    [Fact]
    public void Grade_counts_missing_and_extra_steps_against_the_score()
    {
        var grader = new FeatureGrader();
        var lesson = new List<LessonStep> { new() { Expected = Step("create_new_part") }, new() { Expected = Step("exit_sketch") } };
        var extra = grader.Grade(lesson, new List<SkillStep> { Step("create_new_part"), Step("exit_sketch"), Step("fillet_edges_radius_mm") });
        // Worked numbers: 2 matched out of 3 actual steps gives 66.7, and the extra step makes the
        // grade fail.
        Assert.Equal(66.7, extra.Score);
        Assert.False(extra.Passed);
        var missing = grader.Grade(lesson, new List<SkillStep> { Step("create_new_part") });
        // 1 matched out of 2 expected gives 50, and the missing second step's message contains 缺失.
        Assert.Equal(50, missing.Score);
        Assert.Contains("缺失", missing.Steps[1].Messages[0]);
        Assert.True(grader.Grade(lesson, new List<SkillStep> { Step("create_new_part"), Step("exit_sketch") }).Passed);
    }

    [Fact]
    public void Live_state_guard_judges_sketch_steps_and_leaves_features_to_the_audit()
    {
        var store = TestHost.Service<SessionStore>();
        var session = Seed("teaching", LowSpeedShaft);
        // Step 0 passes with no open sketch while connected to a document; the same status marked
        // disconnected with no document fails.
        Assert.True(store.CheckActiveDocumentForCurrentStep(session, Live(false))!.Ok);
        Assert.False(store.CheckActiveDocumentForCurrentStep(session, Live(false) with { Connected = false, HasDocument = false })!.Ok);

        session.CurrentStepIndex = 1; // right plane sketch
        // Step 1 expects the right plane, so a sketch on another plane fails and one on "Right
        // Plane" passes.
        Assert.False(store.CheckActiveDocumentForCurrentStep(session, Live(true, "前视基准面"))!.Ok);
        Assert.True(store.CheckActiveDocumentForCurrentStep(session, Live(true, "Right Plane"))!.Ok);

        session.CurrentStepIndex = 2; // circle of 55 mm
        var circle = new List<SketchCircleInfo> { new(55.0, 0, 0, 0, true, "") };
        // A 55 mm circle without a dimension fails, and the message points to 智能尺寸.
        Assert.Contains("智能尺寸", store.CheckActiveDocumentForCurrentStep(session, Live(true, "", circle))!.Messages[0]);
        // Changing the circle and giving the dimension the bare name D1 fails even though its
        // value is 55.
        Assert.False(store.CheckActiveDocumentForCurrentStep(session, Live(true, "", new() { new(55.0, 12, 0, 0, true, "") }, new() { new("D1", 55) }))!.Ok);
        var dimensioned = store.CheckActiveDocumentForCurrentStep(session, Live(true, "", circle, new() { new("D1@草图1", 55.0) }))!;
        Assert.True(dimensioned.Ok);

        // Accepting the passing live check moves the session from step 2 to 3.
        store.AcceptCurrentStepFromLiveState(session, dimensioned);
        Assert.Equal(3, session.CurrentStepIndex); // exit sketch
        // The exit-sketch step fails while a sketch is still open.
        Assert.False(store.CheckActiveDocumentForCurrentStep(session, Live(true))!.Ok);
        session.CurrentStepIndex = 4; // extrude: judged from the feature tree
        // Feature steps such as the extrude get null here because the guard does not judge them;
        // they are left to the audit.
        Assert.Null(store.CheckActiveDocumentForCurrentStep(session, Live(false)));
    }

    [Fact]
    public void Poll_records_only_matching_steps_and_completes_the_session()
    {
        var store = TestHost.Service<SessionStore>();
        var grader = new FeatureGrader();
        var session = Seed("teaching", LowSpeedShaft);
        // Unlike a submitted observation, a poll whose step does not match the current one adds no
        // report.
        store.PollTeachingObservation(session, new List<SkillStep> { Step("exit_sketch") }, grader);
        Assert.Empty(session.Reports);
        session.CurrentStepIndex = session.LessonSteps.Count - 1;
        // At the last lesson step, a matching chamfer is accepted and the session becomes
        // completed.
        Assert.True(store.PollTeachingObservation(session, new List<SkillStep> { Step("chamfer_edges_angle_distance_mm", ("distance_mm", 2.0), ("angle_deg", 45.0)) }, grader).Ok);
        Assert.Equal("completed", session.Status);
        // Once the session is completed, further submissions are refused.
        Assert.False(store.SubmitTeachingObservation(session, new List<SkillStep>(), grader).Ok);
    }

    [Fact]
    public void Steps_are_read_with_any_key_casing_and_plain_values()
    {
        var plan = JsonDocument.Parse("""
            {"modelingPlan":{"steps":[{"SkillName":"draw_circle_diameter_mm","Source_Feature":"草图1",
              "arguments":{"diameter_mm":40,"center_model_mm":[1,2],"through_all":true,"note":"x"}}]}}
            """).RootElement;
        // Steps are found under modelingPlan, and key names are matched in any casing, such as
        // SkillName and Source_Feature.
        var step = Assert.Single(SkillFlow.NormalizeSteps(plan));
        Assert.Equal("draw_circle_diameter_mm", step.Skill);
        Assert.Equal("草图1", step.SourceFeature);
        Assert.Equal(40.0, step.Arguments["diameter_mm"]);
        // JSON numbers become doubles, arrays become List<object?>, and booleans stay booleans.
        Assert.Equal(new List<object?> { 1.0, 2.0 }, step.Arguments["center_model_mm"]);
        Assert.Equal(true, step.Arguments["through_all"]);
        // A null steps value gives an empty list instead of an error.
        Assert.Empty(SkillFlow.NormalizeSteps(JsonDocument.Parse("""{"steps":null}""").RootElement));
    }
}
