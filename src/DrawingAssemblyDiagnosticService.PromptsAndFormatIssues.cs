/*
 * Turns the drawing-check pipeline's inputs into three staged model prompts: a view probe, layered
 * candidates, and a final judgment. It also turns the DWG extraction output into a facts object
 * and into format issues with rendered evidence images. BuildDwgFacts summarizes each extraction
 * JSON file, runs the line-style rule check and writes that check to disk. BuildFormatIssuesAsync
 * reads the same line_style_rule_check entry, nested under dwg_facts. It keeps issues whose
 * geometry yields valid bounds, matches each to a view region and runs the exporter tool once to
 * render one highlighted PNG per region.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed partial class DrawingAssemblyDiagnosticService
{
    /// <summary>
    /// First-round prompt. It gets only the two images, so the view id is the only value
    /// interpolated into the text.
    /// </summary>
    private string BuildProbePrompt(DrawingAssemblyViewInput input)
    {
        // With the $$ prefix, single braces stay literal JSON in the output and only double-brace
        // holes are interpolated.
        return $$"""
你是二维装配图查错流程的第一轮“视图探针”。

输入只有两张图片：
1. 学生原始装配图视图图片。
2. 与该视图对应的归属信息图/上色图。

禁止事项：
- 不要假设你看到了 DWG，当前不会给你 DWG。
- 不要做最终判错。
- 不要输出 Markdown 解释。

任务：
只根据两张图片，判断下一步为了充分检查装配图，需要补充哪些结构化事实。必须按三个层次分别提出需求：
1. format_check_needs：格式错误，包括线型、线宽、字号、字体、尺寸样式、剖面线、中心线等。
2. annotation_check_needs：标注错误，包括尺寸漏标/错标、公差漏标/错标、粗糙度漏标/错标、基准和形位公差、技术要求等。
3. representation_check_needs：绘制错误，包括孔/槽/内部结构漏画，局部剖视/剖视表达不足，隐藏线/中心线表达不清等。

请输出严格 JSON：
{
  "schema": "agent4.drawing_assembly.ai_view_probe.v1",
  "view_id": "{{input.ViewId}}",
  "visual_observations": [],
  "format_check_needs": [],
  "annotation_check_needs": [],
  "representation_check_needs": [],
  "needed_3d_facts": [],
  "needed_dwg_facts": [],
  "risk_areas": []
}
""";
    }

    /// <summary>
    /// Second-round prompt. The probe and facts are embedded with per-block character limits
    /// through ToPromptJson. The tolerance and roughness contexts are embedded again as separate
    /// blocks with their own larger limits, so they survive even if the general facts summary is
    /// cut short. A missing key becomes an empty JSON object rather than null.
    /// </summary>
    private string BuildLayeredCandidatePrompt(DrawingAssemblyViewInput input, JsonNode probe, JsonNode facts)
    {
        return $$"""
你是二维装配图查错流程的第二轮“分层候选问题生成器”。

职责边界：
- format_errors 由后端程序化 DWG 几何/实体/线型规则生成，AI 不得生成格式错误候选。
- 本轮 AI 只生成 annotation_errors 和 representation_errors。
- 输出 JSON 中 format_errors 必须保持为空数组 []。

输入：
- 学生原始装配图视图图片。
- 归属信息图/上色图。
- 第一轮视图探针 JSON。
- 后端按需补充的三维和 DWG 结构化事实摘要。

禁止事项：
- 不要读取或引用 DWG 文件本身。
- 不要做最终判错；这里只生成候选问题和检索意图。
- 不要把三个层次混在一起。

必须按以下顺序分别分析：
第一层 format_errors：必须为空，由程序化规则负责。
第二层 annotation_errors：只关注标注错误。
第三层 representation_errors：只关注绘制错误。

每个候选问题必须包含：
- candidate_id
- layer: annotation | representation
- issue_type
- view_location_hint
- visual_evidence
- supplemental_facts_used
- missing_facts
- retrieval_query
- confidence: low | medium | high

公差专项规则：
- 必须逐条读取 supplemental_facts.tolerance_assessment_context.tolerance_candidates 和 unannotated_interface_candidates。
- contact 只能证明存在几何接触，不能单独推出 H7/g6 等具体配合代号。
- 只有“3D 接口及功能 ↔ 名义尺寸/接口身份 ↔ DWG 公差文字 ↔ 知识库规则”可可靠串联时，才生成可判定候选；同直径对应多个接口时必须保留歧义。
- tolerance_assessments 每项必须保留 DWG handle/text、解析后的孔轴公差带及偏差、3D contact/interface ids、功能意图、缺失事实和专用检索词。
- 判断是否需要过盈时，必须读取 connection_assessment：相对运动、载荷/扭矩传递、拆装意图、其他正向固定方式。not_observed 不等于 absent。

粗糙度专项规则：
- 必须逐条读取 supplemental_facts.roughness_assessment_context。
- 粗糙度按参与接触的每一个面分别判断；同一接触的两侧面不得默认使用相同 Ra/Rz。
- 结合接口的运动、承载、定位、密封、压入/拆装和加工面角色，再检索知识得到期望范围。
- “其余”粗糙度不能自动覆盖轴承、滑动、密封、精密定心或过盈配合等关键表面。

第一轮探针：
{{ToPromptJson(probe, 12000)}}

补充事实：
{{ToPromptJson(facts, 24000)}}

公差判定上下文（该块优先于上面的摘要截断结果）：
{{ToPromptJson(facts["tolerance_assessment_context"] ?? new JsonObject(), 30000)}}

粗糙度判定上下文：
{{ToPromptJson(facts["roughness_assessment_context"] ?? new JsonObject(), 24000)}}

请输出严格 JSON：
{
  "schema": "agent4.drawing_assembly.layered_candidate_issues.v1",
  "view_id": "{{input.ViewId}}",
  "format_errors": [],
  "annotation_errors": [],
  "tolerance_assessments": [],
  "roughness_assessments": [],
  "representation_errors": []
}
""";
    }

    /// <summary>
    /// Final-round prompt, which asks for Markdown sections 2 and 3 only. It embeds the same
    /// tolerance and roughness blocks as round two. The probe and facts limits are smaller here
    /// (10000 and 18000 versus 12000 and 24000), leaving room for the candidates and retrieval
    /// blocks.
    /// </summary>
    private string BuildFinalPrompt(
        DrawingAssemblyViewInput input,
        JsonNode probe,
        JsonNode facts,
        JsonNode candidates,
        JsonNode retrieval)
    {
        return $$"""
你是二维装配图最终查错判定专家。

职责边界：
- 第 1 节“格式错误”由后端程序化规则生成，AI 不得判定线型、线宽、中心线、剖面线、尺寸线、引出线、齿轮分度圆线或螺纹牙底线的格式错误。
- 你只输出以下两节：## 2. 标注错误 和 ## 3. 绘制错误。
- 标注错误包括漏标、错标、取值错误、公差/粗糙度/基准/技术要求错误。
- 绘制错误包括表达不清晰、漏画、剖视/局部视图表达不足、结构关系表达错误。

输入：
- 学生原始装配图视图图片。
- 归属信息图/上色图。
- 第一轮视图探针。
- 后端补充的三维/DWG 结构化事实摘要。
- 第二轮分层候选问题。
- 本地知识库检索结果。

禁止事项：
- 不要声称你直接查看了 DWG；你只能使用图片和结构化事实。
- 不要因为候选存在就判错，必须结合图片、事实和知识库规则。
- 如果证据不足，写“需复核”，不要臆造。
- 公差判定不得仅凭“有接触”推断具体配合；必须引用 tolerance_assessment_context 中的绑定状态和检索结果中的知识 chunk_id。
- 同一直径匹配到多个三维接口、只有单边公差带、接口功能不明确或知识规则不足时，公差结论必须为 needs_review。
- 只有三维接口功能、名义尺寸、DWG 标注和知识规则四方证据闭合，才允许对公差给出 correct 或 incorrect。
- 过盈判定必须证明该连接应固定、需要传递相应载荷/扭矩，并审查其他紧固或止动方式；“未观察到”不得写成“确定不存在”。
- 粗糙度判定必须落实到具体组件和具体 B-rep 面候选，结合接口功能及知识规则；只有全局“其余”标注时仍要单独复核关键配合面。

输出中文 Markdown，只输出以下两节，不要输出总标题，不要输出“## 1. 格式错误”：
## 2. 标注错误
## 3. 绘制错误

每条问题用统一格式：
- 判定：problem | needs_review | pass
- 问题部位：
- 依据：
- 为什么错：
- 修改建议：

对每个公差候选，在“## 2. 标注错误”中另用以下完整格式，不得省略字段：
- 公差候选ID：
- 判定：correct | incorrect | missing | needs_review
- DWG图元：handle、原文、名义尺寸、尺寸类型
- 已解析公差：孔公差带、轴公差带、上偏差、下偏差
- 三维接口证据：interface_group_id、contact_id、组件/面编号、接触类型、直径
- 接口功能与预期配合意图：
- 知识依据：必须列出实际检索到的 chunk_id；没有则写“无”
- 证据链与推理：
- 置信度：low | medium | high
- 其他可能解释：
- 缺失事实：

对每个粗糙度候选，同样在“## 2. 标注错误”中输出：
- 粗糙度候选ID：
- 判定：correct | incorrect | missing | needs_review
- DWG图元：handle、原文、Ra/Rz 数值、全局或局部范围
- 目标表面：组件、face 编号、接口ID、圆柱/平面、加工角色
- 接口功能和连接方式：
- 期望粗糙度范围及知识 chunk_id：
- 证据链与推理：
- 置信度、其他解释、缺失事实：

第一轮探针：
{{ToPromptJson(probe, 10000)}}

补充事实：
{{ToPromptJson(facts, 18000)}}

公差判定上下文（必须逐条处理，不得被普通事实摘要替代）：
{{ToPromptJson(facts["tolerance_assessment_context"] ?? new JsonObject(), 30000)}}

粗糙度判定上下文（必须逐面处理）：
{{ToPromptJson(facts["roughness_assessment_context"] ?? new JsonObject(), 24000)}}

候选问题：
{{ToPromptJson(candidates, 18000)}}

检索规则：
{{ToPromptJson(retrieval, 22000)}}
""";
    }

    /// <summary>
    /// The facts always carry source_dir and available. Each extraction file is summarized under
    /// its base name with hyphens turned into underscores, so dimensional-tolerances.json becomes
    /// dimensional_tolerances.
    /// </summary>
    private JsonNode BuildDwgFacts(string dir)
    {
        var facts = new JsonObject
        {
            ["source_dir"] = dir,
            ["available"] = Directory.Exists(dir)
        };

        // When the directory is missing, only the two header keys are returned. No summaries or
        // line-style check are produced, and nothing is written.
        if (!Directory.Exists(dir))
        {
            return facts;
        }

        foreach (var file in new[]
        {
            "manifest.json",
            "view-regions.json",
            "dimensions.json",
            "dimensional-tolerances.json",
            "geometric-tolerances.json",
            "roughness.json",
            "datums.json",
            "annotations.json",
            "geometry.json",
            "entities-common.json"
        })
        {
            var path = Path.Combine(dir, file);
            facts[Path.GetFileNameWithoutExtension(file).Replace('-', '_')] = SummarizeJsonFile(path, 80);
        }

        // The check is stored as a deep clone because a JsonNode can belong to only one parent.
        // The original node stays unparented and is written to line-style-rule-check.json.
        var lineStyleCheck = BuildLineStyleRuleCheck(dir);
        facts["line_style_rule_check"] = lineStyleCheck.DeepClone();
        WriteJson(Path.Combine(dir, "line-style-rule-check.json"), lineStyleCheck);
        return facts;
    }

    /// <summary>
    /// Returns an empty list when the facts lack a line_style_rule_check object with an issues
    /// array under dwg_facts. Evidence images are attached only when a DWG file can be found. An
    /// export failure leaves the issues without images instead of throwing.
    /// </summary>
    private async Task<List<DrawingAssemblyFormatIssue>> BuildFormatIssuesAsync(
        string outputDir,
        DrawingAssemblyViewInput input,
        JsonNode facts)
    {
        if (facts["dwg_facts"]?["line_style_rule_check"] is not JsonObject lineStyleCheck ||
            lineStyleCheck["issues"] is not JsonArray ruleIssues)
        {
            return new List<DrawingAssemblyFormatIssue>();
        }

        // At most the first 30 raw rule issues are considered.
        var issues = ruleIssues
            .OfType<JsonObject>()
            .Take(30)
            .ToList();
        var formatIssues = new List<DrawingAssemblyFormatIssue>();
        var records = new List<(DrawingAssemblyFormatIssue Issue, JsonObject Raw)>();
        var index = 1;
        // The index advances only for issues that yield valid bounds, so ids stay contiguous. If
        // raw issues 1 and 3 have bounds but 2 does not, they become format-issue-001 and
        // format-issue-002.
        foreach (var issue in issues)
        {
            if (!TryReadIssueBounds(issue, out var bounds))
            {
                continue;
            }

            var expanded = ExpandIssueBounds(bounds);
            var id = $"format-issue-{index:000}";
            var formatIssue = new DrawingAssemblyFormatIssue
            {
                Id = id,
                LineClass = JsonString(issue["line_class"]),
                Label = JsonString(issue["line_label"]),
                ExpectedStyle = JsonString(issue["expected_style"]),
                CurrentStyle = BuildCurrentStyleText(issue),
                Reason = JsonString(issue["reason"]),
                Confidence = JsonString(issue["confidence"]),
                Bounds = new DrawingViewBounds(expanded.MinX, expanded.MinY, expanded.MaxX, expanded.MaxY)
            };
            formatIssues.Add(formatIssue);
            records.Add((formatIssue, issue));
            index++;
        }

        // With no usable issues the method returns early, and format_issues.json is not written.
        if (formatIssues.Count == 0)
        {
            return formatIssues;
        }

        // An empty resolved path fails File.Exists, so image export is skipped and the issues keep
        // no evidence.
        var dwgPath = ResolveDwgPathForEvidence(input);
        if (File.Exists(dwgPath))
        {
            var imageDir = Path.Combine(outputDir, "format_issue_images");
            Directory.CreateDirectory(imageDir);
            try
            {
                // Each record is placed in a view region, and records sharing a region id are
                // grouped. One image is rendered per group.
                var viewGroups = records
                    .Select(record => new
                    {
                        record.Issue,
                        record.Raw,
                        Region = ResolveEvidenceViewRegion(input.DwgExtractionDir, record.Raw)
                    })
                    .GroupBy(item => item.Region.Id)
                    .ToList();
                // Handles are gathered from every one of the up-to-30 raw issues, not only those
                // kept as records. Duplicates are removed case-insensitively.
                var highlightHandles = CollectHighlightHandles(issues).ToList();
                var args = new List<string>
                {
                    "--drawing-path", dwgPath,
                    "--output-dir", imageDir,
                    "--padding-mm", "2"
                };
                if (!string.IsNullOrWhiteSpace(input.ProgId))
                {
                    args.AddRange(new[] { "--prog-id", input.ProgId });
                }
                if (highlightHandles.Count > 0)
                {
                    args.AddRange(new[] { "--highlight-handles", string.Join(",", highlightHandles) });
                }
                // Missing-line issues have no entity to highlight, so their expanded bounds are
                // passed as named boxes instead, for example format-issue-002-missing=<bounds>.
                foreach (var record in records.Where(record => IsMissingLineIssue(record.Raw)))
                {
                    args.AddRange(new[] { "--highlight-boxes-mm", record.Issue.Id + "-missing=" + record.Issue.Bounds.ToCliString() });
                }
                // The output name given for each region, <regionId>-format-issues-highlighted, is
                // the PNG file name looked up after the export.
                foreach (var viewGroup in viewGroups)
                {
                    var region = viewGroup.First().Region;
                    args.AddRange(new[]
                    {
                        "--view-bounds-mm",
                        region.Id + "-format-issues-highlighted=" + region.Bounds.ToCliString()
                    });
                }

                // A single exporter run renders all regions. Its command result is saved beside
                // the images.
                var commandResult = await RunDotnetProjectAsync(DrawingToolProject("DwgViewPngExporter"), args, "export_format_issue_images");
                WriteJson(Path.Combine(imageDir, "export-result.json"), commandResult);
                foreach (var viewGroup in viewGroups)
                {
                    var region = viewGroup.First().Region;
                    var evidencePath = Path.Combine(imageDir, region.Id + "-format-issues-highlighted.png");
                    // Only groups whose PNG was actually produced get an evidence path and URL.
                    // Every issue in such a group shares the same image.
                    if (File.Exists(evidencePath))
                    {
                        foreach (var item in viewGroup)
                        {
                            item.Issue.EvidenceImagePath = evidencePath;
                            item.Issue.EvidenceImageUrl = BuildDrawingEvidenceImageUrl(evidencePath);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any exception during grouping or export is recorded in export-error.json
                // together with the DWG path, and processing continues.
                WriteJson(Path.Combine(imageDir, "export-error.json"), new
                {
                    ok = false,
                    message = exception.Message,
                    dwgPath
                });
            }
        }

        // Written only when at least one issue was kept, whether or not images were produced.
        WriteJson(Path.Combine(outputDir, "format_issues.json"), formatIssues);
        return formatIssues;
    }

    /// <summary>
    /// Prefers the student DWG path when that file exists. Otherwise it reads drawing_path from the
    /// extraction manifest and makes it absolute against the process's current directory. The
    /// manifest's path is not checked for existence here; the caller checks it. Any failure yields
    /// an empty string.
    /// </summary>
    private string ResolveDwgPathForEvidence(DrawingAssemblyViewInput input)
    {
        if (!string.IsNullOrWhiteSpace(input.StudentDwgPath) && File.Exists(input.StudentDwgPath))
        {
            return input.StudentDwgPath;
        }

        var manifest = Path.Combine(input.DwgExtractionDir, "manifest.json");
        if (!File.Exists(manifest))
        {
            return "";
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(manifest, Encoding.UTF8));
            var drawingPath = ReadString(document.RootElement, "drawing_path");
            return string.IsNullOrWhiteSpace(drawingPath) ? "" : Path.GetFullPath(drawingPath);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// The line weight is printed as its raw JSON text, so a number appears as written and a
    /// missing value shows as null.
    /// </summary>
    private static string BuildCurrentStyleText(JsonObject issue)
    {
        var layer = JsonString(issue["layer"]);
        var linetype = JsonString(issue["linetype"]);
        var lineweight = issue["lineweight"]?.ToJsonString() ?? "null";
        return $"图层={layer}，线型={linetype}，线宽={lineweight}";
    }

    /// <summary>
    /// The path is UTF-8 encoded and then Base64 encoded. The result is URL-escaped because Base64
    /// may contain +, / and =.
    /// </summary>
    private static string BuildDrawingEvidenceImageUrl(string path)
    {
        return "/api/drawing-assembly-diagnostics/image?path=" + Uri.EscapeDataString(
            Convert.ToBase64String(Encoding.UTF8.GetBytes(path)));
    }

    /// <summary>
    /// Picks a region in order of preference. First comes the smallest region containing the centre
    /// of the issue box. For example, a centre inside both a full-sheet region and a 100 by 80 view
    /// picks the view. Next comes the region with the largest positive overlap. Last comes a
    /// synthetic region.
    /// </summary>
    private DrawingViewRegion ResolveEvidenceViewRegion(string extractionDir, JsonObject issue)
    {
        if (TryReadIssueBounds(issue, out var issueBounds))
        {
            var regions = ReadEvidenceViewRegions(extractionDir);
            var containing = regions
                .Where(region => BoundsContains(region.Bounds, issueBounds.CenterX, issueBounds.CenterY))
                .OrderBy(region => region.Bounds.Width * region.Bounds.Height)
                .FirstOrDefault();
            if (containing != null)
            {
                return containing;
            }

            var intersecting = regions
                .Select(region => new
                {
                    Region = region,
                    Area = BoundsIntersectionArea(region.Bounds, issueBounds)
                })
                .Where(item => item.Area > 0)
                .OrderByDescending(item => item.Area)
                .FirstOrDefault();
            if (intersecting != null)
            {
                return intersecting.Region;
            }

            // With no overlapping region, a synthetic view is built from the issue bounds expanded
            // by 20 on each side. Its id is derived from line_class and the box's corner, so only
            // issues of the same class at the same place share one such view.
            var expanded = issueBounds.Expanded(20);
            return new DrawingViewRegion("issue_view_" + SanitizeViewId(FormattableString.Invariant($"{JsonString(issue["line_class"])}_{expanded.MinX:0}_{expanded.MinY:0}")), "issue_view", "问题所在视图", new DrawingViewBounds(expanded.MinX, expanded.MinY, expanded.MaxX, expanded.MaxY));
        }

        // An issue without valid bounds is placed in a fixed fallback region spanning 0..420 by
        // 0..297.
        return new DrawingViewRegion("fallback_view", "fallback_view", "视图", new DrawingViewBounds(0, 0, 420, 297));
    }

    /// <summary>
    /// Any exception from reading the student regions is swallowed. Both an error and an empty
    /// result fall back to the single fixed fallback region.
    /// </summary>
    private List<DrawingViewRegion> ReadEvidenceViewRegions(string extractionDir)
    {
        try
        {
            var studentRegions = ReadStudentViewRegions(extractionDir);
            if (studentRegions.Count > 0)
            {
                return studentRegions;
            }
        }
        catch
        {
        }

        return new List<DrawingViewRegion>
        {
            new("fallback_view", "fallback_view", "视图", new DrawingViewBounds(0, 0, 420, 297))
        };
    }

    /// <summary>
    /// Edges count as inside, so a point exactly on a border matches.
    /// </summary>
    private static bool BoundsContains(DrawingViewBounds bounds, double x, double y)
    {
        return x >= bounds.MinX && x <= bounds.MaxX && y >= bounds.MinY && y <= bounds.MaxY;
    }

    /// <summary>
    /// Overlap of the two boxes, or 0 when they only touch or are apart. A view spanning 0..10 and
    /// an issue spanning 5..15 on both axes give 5 × 5 = 25.
    /// </summary>
    private static double BoundsIntersectionArea(DrawingViewBounds viewBounds, DwgEntityBounds issueBounds)
    {
        var left = Math.Max(viewBounds.MinX, issueBounds.MinX);
        var bottom = Math.Max(viewBounds.MinY, issueBounds.MinY);
        var right = Math.Min(viewBounds.MaxX, issueBounds.MaxX);
        var top = Math.Min(viewBounds.MaxY, issueBounds.MaxY);
        return right <= left || top <= bottom
            ? 0
            : (right - left) * (top - bottom);
    }

    /// <summary>
    /// Lazily yields handles for non-missing issues in first-seen order. Later case variants of a
    /// handle are dropped, and the first spelling is kept.
    /// </summary>
    private static IEnumerable<string> CollectHighlightHandles(IEnumerable<JsonObject> issues)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var issue in issues)
        {
            if (IsMissingLineIssue(issue))
            {
                continue;
            }

            foreach (var handle in CollectDirectIssueHandles(issue))
            {
                if (seen.Add(handle))
                {
                    yield return handle;
                }
            }
        }
    }

    /// <summary>
    /// An issue counts as missing-line when its issue_type contains "missing" in any case, or its
    /// kind is missing_line_pair.
    /// </summary>
    private static bool IsMissingLineIssue(JsonObject issue)
    {
        return JsonString(issue["issue_type"]).Contains("missing", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(JsonString(issue["kind"]), "missing_line_pair", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The primary handle is yielded only when it has no '|' and does not start with "pair:". Every
    /// non-blank source_handles entry follows, without deduplication; CollectHighlightHandles
    /// handles that.
    /// </summary>
    private static IEnumerable<string> CollectDirectIssueHandles(JsonObject issue)
    {
        var primary = JsonString(issue["handle"]);
        if (!string.IsNullOrWhiteSpace(primary) &&
            !primary.Contains('|') &&
            !primary.StartsWith("pair:", StringComparison.OrdinalIgnoreCase))
        {
            yield return primary;
        }

        if (issue.TryGetPropertyValue("source_handles", out var sourceHandles) &&
            sourceHandles is JsonArray array)
        {
            foreach (var item in array)
            {
                var handle = JsonString(item);
                if (!string.IsNullOrWhiteSpace(handle))
                {
                    yield return handle;
                }
            }
        }
    }

    /// <summary>
    /// Succeeds only when the geometry yields bounds that DwgEntityBounds reports as valid.
    /// </summary>
    private static bool TryReadIssueBounds(JsonObject issue, out DwgEntityBounds bounds)
    {
        bounds = ReadGeometryBounds(issue["geometry"]);
        return bounds.IsValid;
    }

    /// <summary>
    /// Tries three sources in order: an explicit bbox, then bounds from the object's points, then
    /// the union of each outer_contour_lines entry read recursively by this same method. Anything
    /// else gives Empty.
    /// </summary>
    private static DwgEntityBounds ReadGeometryBounds(JsonNode? geometry)
    {
        if (geometry is not JsonObject obj)
        {
            return DwgEntityBounds.Empty;
        }

        var ownBounds = ReadBoundsNode(obj["bbox"]);
        if (ownBounds.IsValid)
        {
            return ownBounds;
        }

        var pointBounds = ReadBoundsFromPoints(obj);
        if (pointBounds.IsValid)
        {
            return pointBounds;
        }

        if (obj["outer_contour_lines"] is JsonArray outerLines)
        {
            return UnionBounds(outerLines.Select(ReadGeometryBounds));
        }

        return DwgEntityBounds.Empty;
    }

    /// <summary>
    /// All four of min_x, min_y, max_x and max_y must parse as numbers. If any is missing or
    /// non-numeric, Empty is returned.
    /// </summary>
    private static DwgEntityBounds ReadBoundsNode(JsonNode? node)
    {
        if (node is not JsonObject obj)
        {
            return DwgEntityBounds.Empty;
        }

        var minX = JsonDouble(obj["min_x"]);
        var minY = JsonDouble(obj["min_y"]);
        var maxX = JsonDouble(obj["max_x"]);
        var maxY = JsonDouble(obj["max_y"]);
        if (minX == null || minY == null || maxX == null || maxY == null)
        {
            return DwgEntityBounds.Empty;
        }

        return new DwgEntityBounds(minX.Value, minY.Value, maxX.Value, maxY.Value);
    }
}
