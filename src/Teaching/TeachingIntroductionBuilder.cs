/*
 * Builds a Chinese-language teaching introduction for one standard answer from three file-system
 * sources: the part model file, a per-part modeling-plan JSON, and a shared framework knowledge
 * JSON. Build first resolves the model and plan paths, then extracts facts into the private
 * FrameworkFacts and PlanFacts holders, then passes those holders to static composers that each
 * produce one text field of the result. Missing files or unreadable JSON yield empty or partly
 * filled facts instead of errors, so the text falls back to generic sentences and
 * KnowledgeCoverage records what was absent. The only state is the injected paths object, which is
 * only read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Agent4.Api.Teaching;

internal sealed class TeachingIntroductionBuilder
{
    /// <summary>
    /// Supplies ReducerModelDir for model and plan lookups and ReducerFrameworkPath for the
    /// framework JSON.
    /// </summary>
    private readonly AppPaths _paths;

    public TeachingIntroductionBuilder(AppPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// The display plan path must be resolved before ExtractPlanFacts, and both fact holders must
    /// exist before any composer runs, because every descriptive field is derived from them.
    /// </summary>
    public TeachingIntroduction Build(StandardAnswer standard)
    {
        // The title doubles as the part name for file-name lookups and for substring matching in
        // the framework JSON.
        var partName = standard.Title;
        var standardPartPath = ResolveStandardPartPath(partName);
        var displayPlanPath = ResolveDisplayPlanPath(partName, standard.SourcePath);
        var plan = ExtractPlanFacts(displayPlanPath);
        var framework = ExtractFrameworkFacts(partName);
        var reducerPosition = DescribeRole(partName, framework);
        var keyFeatures = DescribeFeatures(partName, plan);
        var modelingFocus = DescribeModelingFocus(standard, plan);
        // Source notes are appended in a fixed order (category, BOM names, plan file, model file),
        // each only when its value is non-blank or non-empty.
        var notes = new List<string>();
        if (!string.IsNullOrWhiteSpace(framework.CategoryName))
        {
            notes.Add("知识库三层框架：零件分类=" + framework.CategoryName);
        }

        if (framework.BomNames.Count > 0)
        {
            // Caps the listed BOM names at five; for example, eight names yield only the first
            // five, joined by "、".
            notes.Add("BOM 关联零件：" + string.Join("、", framework.BomNames.Take(5)));
        }

        if (!string.IsNullOrWhiteSpace(displayPlanPath))
        {
            notes.Add("导入讲解依据：" + Path.GetFileName(displayPlanPath));
        }

        if (!string.IsNullOrWhiteSpace(standardPartPath))
        {
            notes.Add("展示模型：" + Path.GetFileName(standardPartPath));
        }

        // For example, three extracted functional faces give the sentence announcing 3 faces; zero
        // falls back to whole-part narration.
        var highlightText = plan.HighlightTargets.Count > 0
            ? $"知识库识别出 {plan.HighlightTargets.Count} 个可讲解的功能面，我会按顺序边高亮边讲。"
            : "当前知识库还没有稳定的功能面语义，我会先按零件整体讲解。";
        var voiceText = $"先认识标准零件：{partName}。{highlightText}";

        // Overview is a fixed template in which only the part name varies.
        return new TeachingIntroduction
        {
            StandardId = standard.StandardId,
            Title = partName,
            StandardPartPath = standardPartPath,
            VoiceText = voiceText,
            Overview = $"{partName} 是二级齿轮减速器课程中的关键传动零件，本课不是直接背步骤，而是先理解零件在装配体中的功能，再学习为什么要采用这些建模特征。",
            ReducerPosition = reducerPosition,
            FunctionalRole = BuildFunctionalRole(partName, framework),
            KeyFeatures = keyFeatures,
            ModelingFocus = modelingFocus,
            SourceNotes = notes,
            KnowledgeSnippets = BuildKnowledgeSnippets(framework, plan),
            HighlightTargets = plan.HighlightTargets,
            KnowledgeCoverage = BuildKnowledgeCoverage(framework, plan, standardPartPath)
        };
    }

    /// <summary>
    /// Tries the exact "&lt;part&gt;.SLDPRT" first, then takes the first top-level part file whose
    /// name contains the part name case-insensitively. For example, part "A" would match
    /// "XA_1.sldprt". Returns "" when the name is blank, the directory is missing, or nothing
    /// matches. Because only the first match is taken, a file listed by both patterns does not
    /// matter.
    /// </summary>
    private string ResolveStandardPartPath(string partName)
    {
        if (string.IsNullOrWhiteSpace(partName) || !Directory.Exists(_paths.ReducerModelDir))
        {
            return "";
        }

        var exact = Path.Combine(_paths.ReducerModelDir, partName + ".SLDPRT");
        if (File.Exists(exact))
        {
            return exact;
        }

        return Directory.EnumerateFiles(_paths.ReducerModelDir, "*.sldprt", SearchOption.TopDirectoryOnly)
            .Concat(Directory.EnumerateFiles(_paths.ReducerModelDir, "*.SLDPRT", SearchOption.TopDirectoryOnly))
            .FirstOrDefault(path => Path.GetFileNameWithoutExtension(path).Contains(partName, StringComparison.OrdinalIgnoreCase)) ?? "";
    }

    /// <summary>
    /// Prefers "&lt;part&gt;_modeling_plan.json" beside the models; otherwise returns the
    /// standard's own source path unchanged, which may be blank or point nowhere, a case
    /// ExtractPlanFacts handles by returning empty facts.
    /// </summary>
    private string ResolveDisplayPlanPath(string partName, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(partName) && Directory.Exists(_paths.ReducerModelDir))
        {
            var modelPlanPath = Path.Combine(_paths.ReducerModelDir, partName + "_modeling_plan.json");
            if (File.Exists(modelPlanPath))
            {
                return modelPlanPath;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Returns empty facts when the framework file is missing. Any parse or read exception is
    /// swallowed, so the result can be partly filled, for example FunctionModule set but no
    /// category.
    /// </summary>
    private FrameworkFacts ExtractFrameworkFacts(string partName)
    {
        var facts = new FrameworkFacts();
        if (!File.Exists(_paths.ReducerFrameworkPath))
        {
            return facts;
        }

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(_paths.ReducerFrameworkPath));
            var root = doc.RootElement;
            // These two values come from the root, not from a matched part, so they are filled
            // even when no part entry matches.
            if (root.TryGetProperty("function_implementation_library", out var implementation))
            {
                facts.FunctionModule = ReadString(implementation, "function_module");
                facts.Implementation = ReadString(implementation, "implementation");
            }

            if (!root.TryGetProperty("part_library", out var parts) || parts.ValueKind != JsonValueKind.Array)
            {
                return facts;
            }

            // Entries that name the part come first, so an entry that mentions "高速齿轮轴" is taken
            // only when no entry names the part.
            foreach (var part in parts.EnumerateArray().OrderBy(entry => entry.GetRawText().Contains(partName, StringComparison.OrdinalIgnoreCase) ? 0 : 1))
            {
                // Matching is a substring test on the entry's raw JSON, so the name may appear
                // anywhere in it, including inside its BOM list. An empty part name is contained
                // in every entry, so the first entry would be taken.
                var text = part.GetRawText();
                if (!text.Contains(partName, StringComparison.OrdinalIgnoreCase)
                    && !text.Contains("高速齿轮轴", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only the first accepted entry is used; the break below stops the loop after
                // filling its category, BOM names and titles.
                facts.CategoryName = ReadString(part, "category_name");
                if (part.TryGetProperty("bom_parts", out var boms) && boms.ValueKind == JsonValueKind.Array)
                {
                    foreach (var bom in boms.EnumerateArray())
                    {
                        var name = ReadString(bom, "part_name");
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            facts.BomNames.Add(name);
                        }
                    }
                }

                if (part.TryGetProperty("design_knowledge_candidates", out var candidates) && candidates.ValueKind == JsonValueKind.Array)
                {
                    // At most eight candidates are inspected, and blank titles are dropped, so
                    // fewer than eight titles can result.
                    foreach (var candidate in candidates.EnumerateArray().Take(8))
                    {
                        var title = ReadString(candidate, "title");
                        if (!string.IsNullOrWhiteSpace(title))
                        {
                            facts.DesignCandidateTitles.Add(title);
                        }
                    }
                }

                break;
            }
        }
        catch
        {
        }

        return facts;
    }

    /// <summary>
    /// Reads partPath, sourceAssembly.name, modelingPlan.steps and functionalFaces. Any exception
    /// is swallowed and returns whatever was gathered up to that point.
    /// </summary>
    private static PlanFacts ExtractPlanFacts(string sourcePath)
    {
        var facts = new PlanFacts();
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return facts;
        }

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(sourcePath));
            var root = doc.RootElement;
            facts.PartPath = ReadString(root, "partPath");
            if (root.TryGetProperty("sourceAssembly", out var source))
            {
                facts.SourceAssembly = ReadString(source, "name");
            }

            // Returning here also skips functionalFaces, so a plan without a steps array produces
            // no highlight targets even if it lists faces.
            if (!root.TryGetProperty("modelingPlan", out var modelingPlan)
                || !modelingPlan.TryGetProperty("steps", out var steps)
                || steps.ValueKind != JsonValueKind.Array)
            {
                return facts;
            }

            foreach (var step in steps.EnumerateArray())
            {
                // Steps without a skill name are skipped entirely, including their arguments.
                var skill = ReadString(step, "skillName");
                if (string.IsNullOrWhiteSpace(skill))
                {
                    continue;
                }

                // The dictionary compares keys case-insensitively, so "Extrude_Boss_mm" and
                // "extrude_boss_mm" share one count; two such steps give a count of 2.
                facts.SkillCounts[skill] = facts.SkillCounts.TryGetValue(skill, out var count) ? count + 1 : 1;
                if (step.TryGetProperty("arguments", out var args) && args.ValueKind == JsonValueKind.Object)
                {
                    if (args.TryGetProperty("diameter_mm", out var diameter) && diameter.TryGetDouble(out var diameterValue))
                    {
                        // Rounding to three decimals, for example 41.99996 to 42, lets near-equal
                        // diameters collapse later under Distinct in DescribeFeatures.
                        facts.DiametersMm.Add(Math.Round(diameterValue, 3));
                    }

                    if (args.TryGetProperty("depth_mm", out var depth) && depth.TryGetDouble(out var depthValue))
                    {
                        facts.DepthMm.Add(Math.Round(depthValue, 3));
                    }

                    if (args.TryGetProperty("count", out var countNode) && countNode.TryGetInt32(out var countValue))
                    {
                        facts.PatternCounts.Add(countValue);
                    }
                }
            }

            if (root.TryGetProperty("functionalFaces", out var faces)
                && faces.ValueKind == JsonValueKind.Array)
            {
                foreach (var face in faces.EnumerateArray())
                {
                    // Faces without a role are skipped and do not consume an id number.
                    var role = ReadString(face, "face_role");
                    if (string.IsNullOrWhiteSpace(role))
                    {
                        continue;
                    }

                    var rawSurfaceType = ReadString(face, "surface_type");
                    var sourceFeature = ReadString(face, "solidworks_source_feature");
                    // Ids are numbered from the count of faces already kept, so the third kept
                    // face becomes "face-003" regardless of skipped entries. The status is always
                    // the same constant.
                    var target = new HighlightTarget
                    {
                        Id = $"face-{facts.HighlightTargets.Count + 1:000}",
                        Kind = "functional_face",
                        Role = role,
                        Label = TranslateFaceRole(role),
                        SurfaceType = TranslateSurfaceType(rawSurfaceType),
                        RawSurfaceType = rawSurfaceType,
                        SourceFeature = sourceFeature,
                        HighlightStatus = "knowledge_ready_api_pending",
                        Description = DescribeFaceRole(role, rawSurfaceType, sourceFeature),
                        RadiusMm = ReadDouble(face, "radius_mm"),
                        DiameterMm = ReadDouble(face, "diameter_mm"),
                        AreaMm2 = ReadDouble(face, "area_mm2"),
                        CenterMm = ReadDoubleArray(face, "center_mm"),
                        Axis = ReadDoubleArray(face, "axis"),
                        Normal = ReadDoubleArray(face, "normal"),
                        BBoxMm = ReadDoubleArray(face, "bbox_mm")
                    };
                    facts.HighlightTargets.Add(target);
                }
            }
        }
        catch
        {
        }

        return facts;
    }

    /// <summary>
    /// Unknown roles are returned unchanged, so a new role shows as its raw key instead of failing.
    /// </summary>
    private static string TranslateFaceRole(string role) => role switch
    {
        "bearing_mount_face" => "轴承安装圆柱面",
        "oil_ring_mount_face" => "挡油环安装圆柱面",
        "oil_ring_axial_stop_face" => "挡油环轴向止挡面",
        "distance_mate_face" => "距离配合基准面",
        "cylindrical_mate_face" => "圆柱配合面",
        "keyway_bottom_contact_face" => "键槽底部接触面",
        "keyway_side_contact_face" => "键槽侧向接触面",
        "keyway_end_arc_face" => "键槽端部圆弧面",
        _ => role
    };

    /// <summary>
    /// Unknown non-blank types pass through raw; blank or missing types become the "unknown face
    /// type" label.
    /// </summary>
    private static string TranslateSurfaceType(string surfaceType) => surfaceType switch
    {
        "cylinder" => "圆柱面",
        "plane" => "平面",
        "cone" => "圆锥面",
        "sphere" => "球面",
        _ => string.IsNullOrWhiteSpace(surfaceType) ? "未知面类型" : surfaceType
    };

    /// <summary>
    /// For example, role "bearing_mount_face", type "cylinder" and feature "X" give
    /// "轴承安装圆柱面，面类型为圆柱面，来源特征是 X。"; a blank feature drops the source clause.
    /// </summary>
    private static string DescribeFaceRole(string role, string surfaceType, string sourceFeature)
    {
        var translatedRole = TranslateFaceRole(role);
        var translatedSurfaceType = TranslateSurfaceType(surfaceType);
        var sourceText = string.IsNullOrWhiteSpace(sourceFeature) ? "" : "，来源特征是 " + sourceFeature;
        return $"{translatedRole}，面类型为{translatedSurfaceType}{sourceText}。";
    }

    /// <summary>
    /// A hard-coded part-name substring takes priority. Otherwise the module/implementation
    /// sentence is used when either value is set, which leaves an empty slot in the sentence if
    /// only one is set. If neither is set, a generic sentence is returned.
    /// </summary>
    private static string DescribeRole(string partName, FrameworkFacts facts)
    {
        if (partName.Contains("齿轮1+高速轴", StringComparison.OrdinalIgnoreCase))
        {
            return "它位于减速器的高速级，是把输入端高速旋转传入齿轮传动链的齿轮轴类零件；在装配中它与轴承、端盖以及后续啮合齿轮共同确定高速级的传动位置。";
        }

        if (!string.IsNullOrWhiteSpace(facts.FunctionModule) || !string.IsNullOrWhiteSpace(facts.Implementation))
        {
            return $"它属于{facts.FunctionModule}中的{facts.Implementation}相关零件。";
        }

        return "它是二级齿轮减速器装配体中的一个非标准零件，位置和形状都服务于整机传动与装配关系。";
    }

    /// <summary>
    /// Uses the same part-name test as DescribeRole; for any other part the framework facts are
    /// ignored and generic text is returned.
    /// </summary>
    private static string BuildFunctionalRole(string partName, FrameworkFacts facts)
    {
        if (partName.Contains("齿轮1+高速轴", StringComparison.OrdinalIgnoreCase))
        {
            return "这个零件同时承担“轴”和“小齿轮”的作用：轴段用于支承和定位，齿轮段用于参与高速级啮合传动。建模时要把回转轴体、齿轮轮廓、齿槽/螺旋线等结构作为一个连续零件来理解。";
        }

        return "这个零件的功能需要结合减速器装配关系理解：外形不是孤立几何，而是由传动、定位、支承、密封或连接需求共同决定。";
    }

    /// <summary>
    /// Feature phrases follow a fixed order, each keyed on a skill name being present, not on its
    /// count.
    /// </summary>
    private static string DescribeFeatures(string partName, PlanFacts facts)
    {
        var items = new List<string>();
        if (facts.SkillCounts.ContainsKey("extrude_boss_mm"))
        {
            items.Add("包含凸台拉伸形成的基础实体");
        }

        if (facts.SkillCounts.ContainsKey("create_helix_mm"))
        {
            items.Add("包含螺旋线作为齿形或扫描路径");
        }

        if (facts.SkillCounts.ContainsKey("swept_cut_profile_path") || facts.SkillCounts.ContainsKey("swept_cut_circular_profile_mm"))
        {
            items.Add("包含扫描切除形成的齿槽或沟槽");
        }

        if (facts.SkillCounts.ContainsKey("circular_pattern_feature"))
        {
            items.Add("包含圆周阵列形成的重复齿形结构");
        }

        if (facts.SkillCounts.ContainsKey("fillet_edges_radius_mm"))
        {
            items.Add("包含圆角用于过渡和加工合理性");
        }

        // Lists up to five distinct diameters in plan order, formatted with at most three
        // decimals, for example 42.5 to "42.5mm" and 20 to "20mm".
        var dims = facts.DiametersMm.Count > 0
            ? "提取到的典型直径包括 " + string.Join("、", facts.DiametersMm.Distinct().Take(5).Select(v => $"{v:0.###}mm"))
            : "";
        // With no recognised skills, a generic sentence stands in; the diameter clause is appended
        // only when diameters exist.
        var featureText = items.Count == 0 ? "主要由草图、实体特征和修饰特征组合完成" : string.Join("，", items);
        return string.IsNullOrWhiteSpace(dims) ? $"它的基本特征是：{featureText}。" : $"它的基本特征是：{featureText}；{dims}。";
    }

    private static string DescribeModelingFocus(StandardAnswer standard, PlanFacts facts)
    {
        // Prefers the standard's own step count; if that is zero, it sums the skill counts, for
        // example 2 extrudes plus 1 fillet gives 3. Steps without a skill name are not counted.
        var stepCount = standard.Steps.Count > 0 ? standard.Steps.Count : facts.SkillCounts.Values.Sum();
        // The first and last notes are always present; the middle ones depend on which skills the
        // plan used.
        var notes = new List<string> { "先建立基准草图和基础实体" };
        if (facts.SkillCounts.ContainsKey("create_helix_mm"))
        {
            notes.Add("再用螺旋线控制齿形路径");
        }

        if (facts.SkillCounts.ContainsKey("swept_cut_profile_path") || facts.SkillCounts.ContainsKey("swept_cut_circular_profile_mm"))
        {
            notes.Add("用扫描切除表达齿槽加工思想");
        }

        if (facts.SkillCounts.ContainsKey("circular_pattern_feature"))
        {
            notes.Add("最后用圆周阵列保证齿形均布");
        }

        notes.Add("修饰边角并保持特征树顺序清晰");
        return $"本标准答案共有 {stepCount} 个建模步骤。建模重点是：{string.Join("，", notes)}。";
    }

    /// <summary>
    /// Snippets keep a fixed order and include at most three design-knowledge titles.
    /// </summary>
    private static List<string> BuildKnowledgeSnippets(FrameworkFacts frameworkFacts, PlanFacts planFacts)
    {
        var snippets = new List<string>();
        if (!string.IsNullOrWhiteSpace(frameworkFacts.FunctionModule))
        {
            snippets.Add("功能模块：" + frameworkFacts.FunctionModule);
        }

        if (!string.IsNullOrWhiteSpace(frameworkFacts.Implementation))
        {
            snippets.Add("实现对象：" + frameworkFacts.Implementation);
        }

        if (!string.IsNullOrWhiteSpace(frameworkFacts.CategoryName))
        {
            snippets.Add("知识库零件分类：" + frameworkFacts.CategoryName);
        }

        if (!string.IsNullOrWhiteSpace(planFacts.SourceAssembly))
        {
            snippets.Add("来源装配体：" + planFacts.SourceAssembly);
        }

        if (frameworkFacts.DesignCandidateTitles.Count > 0)
        {
            snippets.Add("关联设计知识：" + string.Join("、", frameworkFacts.DesignCandidateTitles.Take(3)));
        }

        return snippets;
    }

    /// <summary>
    /// Each missing-item message pairs with a false flag, so MissingItems is empty exactly when all
    /// three flags are true.
    /// </summary>
    private static KnowledgeCoverage BuildKnowledgeCoverage(FrameworkFacts frameworkFacts, PlanFacts planFacts, string standardPartPath)
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(standardPartPath))
        {
            missing.Add("没有找到可直接打开的标准零件文件");
        }

        if (string.IsNullOrWhiteSpace(frameworkFacts.CategoryName))
        {
            missing.Add("没有找到该零件在三层框架中的分类");
        }

        if (planFacts.HighlightTargets.Count == 0)
        {
            missing.Add("没有功能面语义，无法做面级讲解/高亮");
        }

        return new KnowledgeCoverage
        {
            HasStandardPart = !string.IsNullOrWhiteSpace(standardPartPath),
            HasFrameworkCategory = !string.IsNullOrWhiteSpace(frameworkFacts.CategoryName),
            HasFunctionalFaces = planFacts.HighlightTargets.Count > 0,
            FunctionalFaceCount = planFacts.HighlightTargets.Count,
            HighlightSupport = planFacts.HighlightTargets.Count > 0
                ? "知识库有功能面语义；SolidWorks 面级高亮还需要按面签名验证。"
                : "当前只能做零件整体/特征级讲解。",
            MissingItems = missing
        };
    }

    /// <summary>
    /// Returns "" for non-objects, missing properties and JSON null; other values use
    /// JsonElement.ToString, so a string gives its text and a number such as 12 gives "12".
    /// </summary>
    private static string ReadString(JsonElement element, string name)
    {
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var value)
            && value.ValueKind != JsonValueKind.Null
            ? value.ToString()
            : "";
    }

    /// <summary>
    /// Returns null unless the property is a JSON number that fits a double.
    /// </summary>
    private static double? ReadDouble(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Number
            || !value.TryGetDouble(out var number))
        {
            return null;
        }

        return number;
    }

    /// <summary>
    /// Non-numeric items are skipped, which shifts positions; for example [1,"x",3] becomes [1,3].
    /// </summary>
    private static List<double> ReadDoubleArray(JsonElement element, string name)
    {
        var values = new List<double>();
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(name, out var array)
            || array.ValueKind != JsonValueKind.Array)
        {
            return values;
        }

        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Number && item.TryGetDouble(out var number))
            {
                values.Add(number);
            }
        }

        return values;
    }

    /// <summary>
    /// Defaults are empty strings and empty lists, so callers test for blank values or zero counts
    /// instead of null.
    /// </summary>
    private sealed class FrameworkFacts
    {
        public string FunctionModule { get; set; } = "";
        public string Implementation { get; set; } = "";
        public string CategoryName { get; set; } = "";
        public List<string> BomNames { get; } = new();
        public List<string> DesignCandidateTitles { get; } = new();
    }

    /// <summary>
    /// The key comparer is case-insensitive, which every SkillCounts lookup in the composers relies
    /// on.
    /// </summary>
    private sealed class PlanFacts
    {
        public string PartPath { get; set; } = "";
        public string SourceAssembly { get; set; } = "";
        public Dictionary<string, int> SkillCounts { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<double> DiametersMm { get; } = new();
        public List<double> DepthMm { get; } = new();
        public List<int> PatternCounts { get; } = new();
        public List<HighlightTarget> HighlightTargets { get; } = new();
    }
}
