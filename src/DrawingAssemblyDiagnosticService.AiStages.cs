/*
 * Runs the AI stages that diagnose a two-dimensional assembly drawing. The stages are input
 * resolution, a probe call, assembly of supplemental facts, a layered candidate call, local
 * knowledge retrieval, and a final judgement call. Each stage takes the previous stage's JSON as a
 * parameter, so they have to run in that order: the probe shapes the fact queries, probe and facts
 * feed the candidate prompt, candidates and facts drive retrieval, and everything goes into the
 * final prompt. Every stage writes its prompt, raw text and parsed JSON under its own subdirectory
 * of the output directory. Line-style and lineweight errors are kept off the AI path: candidate
 * format_errors are emptied, and the report's format section is built from the DWG
 * line_style_rule_check.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed partial class DrawingAssemblyDiagnosticService
{
    /// <summary>
    /// Builds the view input from the request: it rejects any DWG, resolves the two images (from
    /// the work directory plus keyword hints), validates both images, and records the optional fact
    /// directories for the later stages.
    /// </summary>
    private DrawingAssemblyViewInput ResolveInput(DrawingAssemblyAnalysisRequest request, string outputDir)
    {
        // A non-blank value in either DwgPath or DrawingPath aborts the run, so the AI stages only
        // ever receive images. StudentDwgPath is a separate field and is only stored, not
        // rejected.
        if (!string.IsNullOrWhiteSpace(request.DwgPath) || !string.IsNullOrWhiteSpace(request.DrawingPath))
        {
            throw new InvalidOperationException("二维装配图 AI 后续分析不接受 DWG 作为 AI 输入；请传学生原始视图 PNG 和归属/上色 PNG。");
        }
        var workDir = ResolveOptionalDir(request.WorkDir);
        // The keyword lists, in English and Chinese, go to ResolveImagePath together with the work
        // directory; the student view and the ownership image each get their own set.
        var student = ResolveImagePath(request.StudentViewImage, workDir, ["student", "raw", "original", "原始", "学生"]);
        var ownership = ResolveImagePath(request.OwnershipImage, workDir, ["ownership", "colored", "color", "归属", "上色"]);
        // Validation runs after resolution, so a missing file is reported under the request
        // property name rather than the resolved path.
        EnsureImageFile(student, nameof(request.StudentViewImage));
        EnsureImageFile(ownership, nameof(request.OwnershipImage));
        var dwgFactsDir = ResolveOptionalDir(request.DwgExtractionDir);
        var mechanicalContextDir = ResolveOptionalDir(request.MechanicalContextDir);
        return new DrawingAssemblyViewInput
        {
            Schema = "agent4.drawing_assembly.view_input.v1",
            Scope = "assembly_drawing_only",
            ViewId = FirstNonEmpty(request.ViewId, "view_001"),
            StudentViewImage = student,
            OwnershipImage = ownership,
            StudentDwgPath = ResolveOptionalFile(request.StudentDwgPath),
            WorkDir = workDir,
            DwgExtractionDir = dwgFactsDir,
            MechanicalContextDir = mechanicalContextDir,
            OutputDir = outputDir,
            Notes = new List<string>
            {
                "当前二维后续分析只针对装配图。",
                "AI 输入只允许学生原始视图图片和归属/上色图，不允许直接传 DWG。",
                "DWG 抽取结果只作为后端整理后的结构化事实参与。"
            }
        };
    }

    /// <summary>
    /// First AI round: it asks which facts are needed, saves prompt, response and parsed JSON under
    /// probe/, and always returns a node, because a fallback replaces unparseable output.
    /// </summary>
    private async Task<JsonNode> RunProbeAsync(
        string outputDir,
        string model,
        MechanicalOpenAiSettings openAi,
        string apiKey,
        DrawingAssemblyViewInput input,
        IReadOnlyList<MechanicalEvidenceImage> images)
    {
        // The static scout blocks restrict the probe to the targets listed in the knowledge index.
        var prompt = BuildProbePrompt(input) + BuildStaticScoutBlocksForPrompt();
        var probeDir = Path.Combine(outputDir, "probe");
        Directory.CreateDirectory(probeDir);
        // UTF8Encoding(false) writes the file without a byte-order mark; every text artefact in
        // this class is written the same way.
        File.WriteAllText(Path.Combine(probeDir, "ai_view_probe_prompt.md"), prompt, new UTF8Encoding(false));
        // The image count is capped at two whatever the settings allow: MaxImages 5 gives 2,
        // MaxImages 1 gives 1.
        var response = await DrawingAssemblyAiClient.CallAsync(
            model,
            apiKey,
            openAi.BaseUrl,
            openAi.ApiMode,
            openAi.Proxy,
            prompt,
            images,
            Math.Min(2, openAi.MaxImages),
            Path.Combine(probeDir, "ai_view_probe_response.json"));
        // The raw text is saved before parsing, so it is still on disk when extraction falls back.
        File.WriteAllText(Path.Combine(probeDir, "ai_view_probe_text.md"), response.Text, new UTF8Encoding(false));
            var probe = ExtractJsonOrFallback(response.Text, BuildFallbackProbe());
        WriteJson(Path.Combine(probeDir, "ai_view_probe.json"), probe);
        return probe;
    }

    /// <summary>
    /// Collects DWG, 3D, function, ownership, tolerance and roughness context into one supplemental
    /// facts object, writes each context and the combined object under supplement/, and returns the
    /// combined object for the candidate and final prompts.
    /// </summary>
    private JsonNode BuildSupplementalFacts(string outputDir, DrawingAssemblyViewInput input, JsonNode probe)
    {
        var supplementDir = Path.Combine(outputDir, "supplement");
        Directory.CreateDirectory(supplementDir);
        var dwgFacts = BuildDwgFacts(input.DwgExtractionDir);
        var mechanicalFacts = BuildMechanicalFacts(input.MechanicalContextDir);
        var assemblyFunction = BuildAssemblyFunctionContext(input.MechanicalContextDir);
        // The ownership context is built first because both the tolerance and roughness contexts
        // take it as input. Only its Summary is stored in the output.
        var ownershipContext = BuildDrawingOwnershipContext(input.WorkDir);
        var toleranceContext = BuildToleranceAssessmentContext(input.DwgExtractionDir, input.MechanicalContextDir, ownershipContext);
        var roughnessContext = BuildRoughnessAssessmentContext(input.DwgExtractionDir, assemblyFunction, ownershipContext);
        // The authority_policy entries tell the model which layer is authoritative for each kind
        // of fact, and that conflicts stay explicit instead of being overwritten.
        var supplement = new JsonObject
        {
            ["schema"] = "agent4.drawing_assembly.supplemental_facts.v1",
            ["scope"] = "assembly_drawing_only",
            ["view_id"] = input.ViewId,
            ["source_policy"] = "AI 不直接接收 DWG；这里只汇总 DWG 抽取 JSON 和三维语义 JSON 的结构化摘要。",
            ["authority_policy"] = new JsonObject
            {
                ["raw_geometry_and_annotations"] = "dwg_facts and mechanical_3d_facts",
                ["whole_component_purpose"] = "assembly_function_context.component_function_profiles",
                ["physical_contact_function"] = "assembly_function_context.interface_function_profiles",
                ["connection_method_and_interference_need"] = "interface profile connection_assessment",
                ["drawing_to_interface_binding"] = "tolerance_assessment_context and roughness_assessment_context",
                ["conflict_rule"] = "More specific evidence does not overwrite another layer; conflicts remain explicit and force needs_review."
            },
            ["probe_needs"] = probe.DeepClone(),
            ["requested_3d_fact_queries"] = ExtractProbeNeedTexts(probe, new[] { "needed_3d_facts", "annotation_check_needs", "representation_check_needs" }),
            ["requested_dwg_fact_queries"] = ExtractProbeNeedTexts(probe, new[] { "needed_dwg_facts", "format_check_needs", "annotation_check_needs" }),
            ["dwg_facts"] = dwgFacts,
            ["mechanical_3d_facts"] = mechanicalFacts,
            ["assembly_function_context"] = assemblyFunction,
            ["drawing_ownership_context"] = ownershipContext.Summary,
            ["tolerance_assessment_context"] = toleranceContext,
            ["roughness_assessment_context"] = roughnessContext,
            ["fact_limits"] = new JsonArray
            {
                "当前补充事实为摘要级，后续可按 ai_view_probe.needed_3d_facts 精确抽取零件、孔组、配合面和剖视需求。",
                "若事实不足，AI 必须输出 needs_review，不得臆造 DWG 或三维中不存在的信息。"
            }
        };
        // These WriteJson calls serialize nodes that are already children of supplement, so the
        // per-context files and supplemental_facts.json contain the same data.
        WriteJson(Path.Combine(supplementDir, "tolerance_assessment_context.json"), toleranceContext);
        WriteJson(Path.Combine(supplementDir, "roughness_assessment_context.json"), roughnessContext);
        WriteJson(Path.Combine(supplementDir, "assembly_function_context.json"), assemblyFunction);
        WriteJson(Path.Combine(supplementDir, "drawing_ownership_context.json"), ownershipContext.Summary);
        WriteJson(Path.Combine(supplementDir, "supplemental_facts.json"), supplement);
        return supplement;
    }

    /// <summary>
    /// Flattens selected probe fields into a flat array of JSON-text strings, each cut to 500
    /// characters. A non-object probe, or a key that is missing or null, adds nothing. Example:
    /// {"needed_dwg_facts":["hole", {"a":1}]} yields "\"hole\"" and "{\"a\":1}".
    /// </summary>
    private static JsonArray ExtractProbeNeedTexts(JsonNode probe, IReadOnlyList<string> keys)
    {
        var output = new JsonArray();
        if (probe is not JsonObject obj) return output;
        foreach (var key in keys)
        {
            // Keys are processed in the given order, and a key repeated in the list is emitted
            // twice. Across the two callers, annotation_check_needs appears in both the 3D and DWG
            // query lists.
            if (!obj.TryGetPropertyValue(key, out var value) || value is null) continue;
            if (value is JsonArray arr)
            {
                foreach (var item in arr)
                {
                    // Null array elements are skipped. An empty JSON string serializes to two
                    // quote characters, which is not whitespace, so it is kept.
                    var text = item?.ToJsonString() ?? "";
                    if (!string.IsNullOrWhiteSpace(text)) output.Add(Truncate(text, 500));
                }
                continue;
            }
            // A non-array value (string, number or object) becomes a single entry holding its
            // whole JSON text.
            output.Add(Truncate(value.ToJsonString(), 500));
        }
        return output;
    }

    /// <summary>
    /// Second AI round: it proposes candidate annotation and representation errors from the probe,
    /// the facts and the dynamic scout chunks, then saves the cleaned candidates and the retrieval
    /// queries under candidate/.
    /// </summary>
    private async Task<JsonNode> RunLayeredCandidateAsync(
        string outputDir,
        string model,
        MechanicalOpenAiSettings openAi,
        string apiKey,
        DrawingAssemblyViewInput input,
        JsonNode probe,
        JsonNode facts,
        IReadOnlyList<MechanicalEvidenceImage> images)
    {
        var prompt = BuildLayeredCandidatePrompt(input, probe, facts) + BuildDynamicScoutBlocksForPrompt();
        var candidateDir = Path.Combine(outputDir, "candidate");
        Directory.CreateDirectory(candidateDir);
        File.WriteAllText(Path.Combine(candidateDir, "layered_candidate_prompt.md"), prompt, new UTF8Encoding(false));
        var response = await DrawingAssemblyAiClient.CallAsync(
            model,
            apiKey,
            openAi.BaseUrl,
            openAi.ApiMode,
            openAi.Proxy,
            prompt,
            images,
            Math.Min(2, openAi.MaxImages),
            Path.Combine(candidateDir, "layered_candidate_response.json"));
        File.WriteAllText(Path.Combine(candidateDir, "layered_candidate_text.md"), response.Text, new UTF8Encoding(false));
        var candidates = ExtractJsonOrFallback(response.Text, BuildFallbackCandidates());
                // Format errors are cleared before the issues file is written, so neither the
                // saved file nor the returned candidates carry AI-judged format errors.
                SuppressAiFormatErrors(candidates);
                WriteJson(Path.Combine(candidateDir, "layered_candidate_issues.json"), candidates);
        // These queries are saved for inspection only; BuildKnowledgeRetrieval builds them again
        // from the same candidates and facts.
        WriteJson(Path.Combine(candidateDir, "retrieval_queries.json"), BuildRetrievalQueries(candidates, facts));
        return candidates;
    }

    /// <summary>
    /// Only a JSON object is changed, and any format_errors it holds is replaced with an empty
    /// array. Any other node is returned untouched.
    /// </summary>
    private static void SuppressAiFormatErrors(JsonNode node)
    {
        if (node is not JsonObject obj) return;
        obj["format_errors"] = new JsonArray();
        obj["format_policy"] = "format errors are judged by backend programmatic DWG geometry/entity rules; AI candidates are limited to annotation_errors and representation_errors";
    }

    /// <summary>
    /// Turns the candidates into retrieval queries, runs them against the local knowledge, and
    /// stores queries and results together under retrieval/.
    /// </summary>
    private JsonNode BuildKnowledgeRetrieval(string outputDir, JsonNode candidates, JsonNode facts)
    {
        var retrievalDir = Path.Combine(outputDir, "retrieval");
        Directory.CreateDirectory(retrievalDir);
        var queries = BuildRetrievalQueries(candidates, facts);
        // The retrieval object gets a clone of the queries, which leaves the standalone node free
        // of a parent so it can still be searched and written on its own.
        var retrieval = new JsonObject
        {
            ["schema"] = "agent4.drawing_assembly.knowledge_retrieval.v1",
            ["retrieval_policy"] = "按候选问题检索制图、尺寸、公差、粗糙度、剖视表达等本地知识；结果仅供最终判定引用。",
            ["queries"] = queries.DeepClone(),
            ["results"] = SearchKnowledge(queries)
        };
        WriteJson(Path.Combine(retrievalDir, "retrieval_queries.json"), queries);
        WriteJson(Path.Combine(retrievalDir, "retrieved_rules.json"), retrieval);
        return retrieval;
    }

    /// <summary>
    /// Final AI round: it judges the candidates against the retrieved rules. The returned status
    /// and message are taken from the AI response, while the report file combines the programmatic
    /// format section with the AI text.
    /// </summary>
    private async Task<DrawingAssemblyFinalResult> RunFinalJudgementAsync(
        string outputDir,
        string model,
        MechanicalOpenAiSettings openAi,
        string apiKey,
        DrawingAssemblyViewInput input,
        JsonNode probe,
        JsonNode facts,
        JsonNode candidates,
        JsonNode retrieval,
        IReadOnlyList<MechanicalEvidenceImage> images)
    {
        var finalDir = Path.Combine(outputDir, "final");
        Directory.CreateDirectory(finalDir);
        // The appended instruction tells the model to cite the rule content rather than retrieval
        // metadata, and to fall back to "needs review" when evidence is missing.
        var prompt = BuildFinalPrompt(input, probe, facts, candidates, retrieval) + BuildFinalKnowledgeInstructionForPrompt();
        File.WriteAllText(Path.Combine(finalDir, "final_prompt.md"), prompt, new UTF8Encoding(false));
        var response = await DrawingAssemblyAiClient.CallAsync(
            model,
            apiKey,
            openAi.BaseUrl,
            openAi.ApiMode,
            openAi.Proxy,
            prompt,
            images,
            Math.Min(2, openAi.MaxImages),
            Path.Combine(finalDir, "final_response.json"));
        // This section is derived only from the facts' DWG line-style check, never from the AI
        // response.
        var programmaticLineStyleReport = BuildProgrammaticFormatReport(facts);
        var finalContent = BuildFinalReportText(response.Text, programmaticLineStyleReport);
        var reportPath = Path.Combine(finalDir, "final_report.md");
        File.WriteAllText(reportPath, finalContent, new UTF8Encoding(false));
        // Both Included flags are computed from the same string, so they always agree.
        WriteJson(Path.Combine(finalDir, "final_report.json"), new
        {
            schema = "agent4.drawing_assembly.final_report.v1",
            response.Status,
            response.Message,
            Report = reportPath,
            response.RawResponsePath,
            ProgrammaticLineStyleReportIncluded = !string.IsNullOrWhiteSpace(programmaticLineStyleReport),
            ProgrammaticFormatReportIncluded = !string.IsNullOrWhiteSpace(programmaticLineStyleReport)
        });
        return new DrawingAssemblyFinalResult
        {
            Status = response.Status,
            Message = response.Message,
            ReportPath = reportPath
        };
    }

    /// <summary>
    /// Produces the markdown report: a heading, then the programmatic format section or a
    /// placeholder "1. format errors" section saying the AI does not judge it, then the trimmed AI
    /// text. The result has no trailing whitespace.
    /// </summary>
    private static string BuildFinalReportText(string aiReportText, string programmaticLineStyleReport)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# 二维装配图查错结果");
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(programmaticLineStyleReport))
        {
            sb.AppendLine(programmaticLineStyleReport.Trim());
            sb.AppendLine();
        }
        else
        {
            sb.AppendLine("## 1. 格式错误");
            sb.AppendLine();
            sb.AppendLine("未取得可用的 DWG 程序化线型检查结果，本节不由 AI 代判。");
            sb.AppendLine();
        }
        sb.AppendLine(aiReportText.Trim());
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Renders facts.dwg_facts.line_style_rule_check as the "1. format errors" markdown section. It
    /// returns an empty string when the check is absent or available is not true, and callers then
    /// print their own placeholder.
    /// </summary>
    private static string BuildProgrammaticFormatReport(JsonNode facts)
    {
        var check = facts["dwg_facts"]?["line_style_rule_check"] as JsonObject;
        if (check is null) return "";
        // A missing flag counts as false. A present but non-boolean value makes GetValue throw
        // instead of defaulting.
        var available = check["available"]?.GetValue<bool>() ?? false;
        if (!available) return "";
        var count = check["summary"]?["issue_count"]?.GetValue<int>() ?? 0;
        var sb = new StringBuilder();
        sb.AppendLine("## 1. 格式错误");
        sb.AppendLine();
        sb.AppendLine("来源：DWG 结构化抽取后的程序化规则判定；本节不使用 AI 判定。");
        // The conclusion relies on summary.issue_count, which defaults to 0. Zero reports no
        // definite line-type or lineweight error; 3 reports that 3 definite issues were found.
        sb.AppendLine($"结论：{(count == 0 ? "未发现确定的线型/线宽格式错误。" : $"发现 {count} 条确定问题。")}");
        if (check["classes"] is JsonArray classes)
        {
            foreach (var item in classes.OfType<JsonObject>())
            {
                var n = item["issue_count"]?.GetValue<int>() ?? 0;
                // Classes with no issues are left out. For a listed class, at most 8 issues are
                // printed: a class with issue_count 12 shows 12 in its header line but lists only
                // its first 8 issues.
                if (n <= 0) continue;
                sb.AppendLine();
                sb.AppendLine($"- {item["label"]?.GetValue<string>() ?? "line class"}：应为 {item["expected_style"]?.GetValue<string>() ?? "expected style"}，发现 {n} 条问题。");
                if (item["issues"] is JsonArray issues)
                {
                    foreach (var issue in issues.OfType<JsonObject>().Take(8))
                    {
                        var handle = issue["handle"]?.GetValue<string>() ?? "";
                        var layer = issue["layer"]?.GetValue<string>() ?? "";
                        var linetype = issue["linetype"]?.GetValue<string>() ?? "";
                        // The lineweight is printed as JSON text, so a number stays numeric and a
                        // missing value prints as null.
                        var lw = issue["lineweight"]?.ToJsonString() ?? "null";
                        var reason = issue["reason"]?.GetValue<string>() ?? "";
                        sb.AppendLine($"  - 图元={handle}, 图层={layer}, 线型={linetype}, 线宽={lw}：{reason}");
                    }
                }
            }
        }
        sb.AppendLine();
        sb.AppendLine("说明：线型/线宽格式错误由程序直接使用 CAD 几何、实体类型、linetype、lineweight 和归属字段判定；标注错误和绘制表达错误仍由 AI 结合图片、结构化事实和知识库分析。");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Walks the same line_style_rule_check data as BuildProgrammaticFormatReport. It differs only
    /// in the heading, the source and conclusion wording, and a closing note on thread root lines
    /// and gear-related lines.
    /// </summary>
    private static string BuildProgrammaticLineStyleReport(JsonNode facts)
    {
        var check = facts["dwg_facts"]?["line_style_rule_check"] as JsonObject;
        if (check is null) return "";
        var available = check["available"]?.GetValue<bool>() ?? false;
        if (!available) return "";
        var count = check["summary"]?["issue_count"]?.GetValue<int>() ?? 0;
        var sb = new StringBuilder();
        sb.AppendLine("## 程序化线条线型检查");
        sb.AppendLine();
        sb.AppendLine("来源：DWG 结构化抽取后的规则程序判断，未使用 AI 判定本节结论。");
        sb.AppendLine($"结论：{(count == 0 ? "未发现确定的线型/线宽错误。" : $"发现 {count} 条确定问题。")}");
        if (check["classes"] is JsonArray classes)
        {
            foreach (var item in classes.OfType<JsonObject>())
            {
                var n = item["issue_count"]?.GetValue<int>() ?? 0;
                if (n <= 0) continue;
                sb.AppendLine();
                sb.AppendLine($"- {item["label"]?.GetValue<string>() ?? "line class"}：应为 {item["expected_style"]?.GetValue<string>() ?? "expected style"}，发现 {n} 条问题。");
                if (item["issues"] is JsonArray issues)
                {
                    foreach (var issue in issues.OfType<JsonObject>().Take(8))
                    {
                        var handle = issue["handle"]?.GetValue<string>() ?? "";
                        var layer = issue["layer"]?.GetValue<string>() ?? "";
                        var linetype = issue["linetype"]?.GetValue<string>() ?? "";
                        var lw = issue["lineweight"]?.ToJsonString() ?? "null";
                        var reason = issue["reason"]?.GetValue<string>() ?? "";
                        sb.AppendLine($"  - 图元={handle}, 图层={layer}, 线型={linetype}, 线宽={lw}：{reason}");
                    }
                }
            }
        }
        sb.AppendLine();
        sb.AppendLine("说明：螺纹牙底线已启用几何规则识别和缺失检查；齿轮相关线条已预留归属信息接入口，未取得可靠归属时不扩大推断。");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Builds a report for a part drawing instead of an assembly drawing. Its format section comes
    /// from the programmatic check, or a placeholder if none is available; the annotation and
    /// representation sections are fixed text saying they still require AI analysis.
    /// </summary>
    private static string BuildDrawingPartFormatReport(JsonNode facts)
    {
        var formatReport = BuildProgrammaticFormatReport(facts);
        var sb = new StringBuilder();
        sb.AppendLine("# 二维零件图查错结果");
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(formatReport))
        {
            sb.AppendLine(formatReport.Trim());
        }
        else
        {
            sb.AppendLine("## 1. 格式错误");
            sb.AppendLine();
            sb.AppendLine("未取得可用的 DWG 程序化线型/线宽检查结果，本节不由 AI 代判。");
        }
        sb.AppendLine();
        sb.AppendLine("## 2. 标注错误");
        sb.AppendLine();
        sb.AppendLine("二维零件图标注错误仍需走 AI 分析；当前接口仅完成线型/线宽格式查错。");
        sb.AppendLine();
        sb.AppendLine("## 3. 绘制错误");
        sb.AppendLine();
        sb.AppendLine("二维零件图绘制表达错误仍需走 AI 分析；当前接口仅完成线型/线宽格式查错。");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Wraps the per-layer static scout blocks in first-round instructions that forbid needs
    /// outside the allowed targets and forbid requests for DWG. 12,000 is passed as ToPromptJson's
    /// size argument.
    /// </summary>
    private string BuildStaticScoutBlocksForPrompt()
    {
        var block = BuildDrawingAssemblyStaticScoutBlocks();
        return "\n"
            + "【二维装配图查错知识库：第一轮静态侦察块】\n"
            + "当前流程只针对二维装配图，不针对二维零件图。你只能依据下面三个公共静态侦察块提出补充事实需求。\n"
            + "第一轮不得自由发散生成补充信息需求；每一条需求必须能对应到某个 allowed_probe_targets 或 allowed_supplemental_requests。\n"
            + "禁止要求直接读取或传入 DWG；DWG 只能由后端抽取为结构化事实后再提供。\n"
            + ToPromptJson(block, 12_000);
    }

    /// <summary>
    /// Wraps the flattened dynamic scout chunks in second-round instructions: format must stay
    /// empty, and each candidate must cite a chunk_id or list missing_facts. 18,000 is passed as
    /// ToPromptJson's size argument.
    /// </summary>
    private string BuildDynamicScoutBlocksForPrompt()
    {
        var block = BuildDrawingAssemblyDynamicScoutBlocks();
        return "\n"
            + "【二维装配图查错知识库：第二轮动态侦察块】\n"
            + "第二轮候选问题保留三层 JSON 结构，但 format 必须为空；格式错误由后端程序化规则输出。\n"
            + "AI 只为 annotation 和 representation 生成候选问题。\n"
            + "每个候选问题必须引用一个 dynamic_scout_block 对应的 chunk_id；如果补充事实不足，填入 missing_facts，不要直接判错。\n"
            + "retrieval_query 应结合候选问题、chunk 的动态侦察块和 retrieval_metadata.query_terms 生成。\n"
            + ToPromptJson(block, 18_000);
    }

    /// <summary>
    /// Fixed text with no dependency on the knowledge index, appended only to the final prompt.
    /// </summary>
    private static string BuildFinalKnowledgeInstructionForPrompt()
    {
        return "\n"
            + "【最终判定知识使用规则】\n"
            + "retrieved_rules 中 source_type=drawing_assembly_diagnostic_index 的命中是结构化知识块。\n"
            + "retrieval_metadata 只用于说明为什么检索到该块；最终判定必须主要引用 content.rule_text、content.judgement_points 和 content.evidence_requirements。\n"
            + "如果候选问题只有检索元命中、没有图片证据或补充事实支撑，应写“需复核”，不要臆造错误。";
    }

    /// <summary>
    /// Emits one static scout block per object-valued entry under the index's layers, keyed by
    /// layer name. If the index is missing or has no layers object, the schema is returned with an
    /// empty blocks array.
    /// </summary>
    private JsonNode BuildDrawingAssemblyStaticScoutBlocks()
    {
        var output = new JsonObject
        {
            ["schema"] = "agent4.drawing_assembly.static_scout_blocks.v1",
            ["scope"] = "assembly_drawing_only",
            ["blocks"] = new JsonArray()
        };
        var knowledge = LoadDrawingAssemblyKnowledgeIndex();
        if (knowledge?["layers"] is not JsonObject layers) return output;
        // The cast cannot fail, because blocks was set to a JsonArray a few lines above.
        var blocks = (JsonArray)output["blocks"]!;
        foreach (var pair in layers)
        {
            if (pair.Value is not JsonObject layer) continue;
            blocks.Add(new JsonObject
            {
                ["layer"] = pair.Key,
                ["name"] = JsonString(layer["name"]),
                ["static_scout_block"] = layer["static_scout_block"]?.DeepClone()
            });
        }
        return output;
    }

    /// <summary>
    /// Flattens every object chunk from every layer into a single chunks list, tagging each chunk
    /// with its layer key and name. Layers without a chunks array contribute nothing.
    /// </summary>
    private JsonNode BuildDrawingAssemblyDynamicScoutBlocks()
    {
        var output = new JsonObject
        {
            ["schema"] = "agent4.drawing_assembly.dynamic_scout_blocks.v1",
            ["scope"] = "assembly_drawing_only",
            ["chunks"] = new JsonArray()
        };
        // The index is read from disk again here; the static builder does its own separate load.
        var knowledge = LoadDrawingAssemblyKnowledgeIndex();
        if (knowledge?["layers"] is not JsonObject layers) return output;
        var chunks = (JsonArray)output["chunks"]!;
        foreach (var pair in layers)
        {
            if (pair.Value is not JsonObject layer) continue;
            if (layer["chunks"] is not JsonArray layerChunks) continue;
            foreach (var chunk in layerChunks.OfType<JsonObject>())
            {
                chunks.Add(new JsonObject
                {
                    ["layer"] = pair.Key,
                    ["layer_name"] = JsonString(layer["name"]),
                    ["chunk_id"] = JsonString(chunk["chunk_id"]),
                    ["dynamic_scout_block"] = JsonString(chunk["dynamic_scout_block"]),
                    ["retrieval_metadata"] = chunk["retrieval_metadata"]?.DeepClone()
                });
            }
        }
        return output;
    }

    /// <summary>
    /// Returns the parsed knowledge index, or null when no path is found, the file does not exist,
    /// or reading or parsing throws. Because of this, both scout builders fall back to empty output
    /// instead of failing the run.
    /// </summary>
    private JsonNode? LoadDrawingAssemblyKnowledgeIndex()
    {
        var path = ResolveDrawingAssemblyKnowledgeIndexPath();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            return JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers a fixed location under Agent4Root. Otherwise it searches all subdirectories for the
    /// index file name and takes the first path containing a /drawing_index/ segment. Backslashes
    /// are normalized and the match ignores case, so C:\x\Drawing_Index\... also qualifies. An
    /// empty string means no file was found.
    /// </summary>
    private string ResolveDrawingAssemblyKnowledgeIndexPath()
    {
        var preferred = Path.Combine(_paths.Agent4Root, "机械制图手册_前200页_mineru", "drawing_index", "drawing_assembly_diagnostic_index.json");
        if (File.Exists(preferred)) return preferred;
        return Directory.EnumerateFiles(_paths.Agent4Root, "drawing_assembly_diagnostic_index.json", SearchOption.AllDirectories)
            .FirstOrDefault(path => path.Replace('\\', '/').Contains("/drawing_index/", StringComparison.OrdinalIgnoreCase)) ?? "";
    }
}
