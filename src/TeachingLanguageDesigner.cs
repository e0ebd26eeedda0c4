/// <summary>
/// Turns a standard answer's ordered skill steps into a spoken teaching script for students
/// modelling a part in SolidWorks. Design builds one part-level context sentence, then sends each
/// step through DesignStep. DesignStep looks up a title, an intent, a command hint and a mistake
/// warning in fixed tables keyed by the step's skill name, adds a phrase for the step's key
/// parameters, and joins these into voice text. Numeric arguments go through TryGetNumber and
/// FormatMm, so whole millimetre values read without decimals. The class has no fields, so every
/// result depends only on the arguments passed in.
/// </summary>
internal sealed class TeachingLanguageDesigner
{
    public TeachingScript Design(StandardAnswer standard)
    {
        // Computed once and passed to every step, but only IntentFor's create_new_part case
        // appends it, so it is spoken at most in that step.
        var context = PartContext(standard);
        // Orders start at 1 (index 0 becomes step 1) and follow the list order; an empty Steps
        // list yields an empty script whose summary reports 0 steps.
        var steps = standard.Steps.Select((step, index) => DesignStep(standard, step, index + 1, context)).ToList();
        return new TeachingScript
        {
            StandardId = standard.StandardId,
            Title = standard.Title,
            Role = "design-teaching-language-agent",
            Summary = $"面向学生的 SolidWorks 建模语音教学脚本。对象：{standard.Title}，步骤数：{steps.Count}。",
            Steps = steps
        };
    }

    private TeachingScriptStep DesignStep(StandardAnswer standard, SkillStep step, int order, string context)
    {
        // Unknown skills get step.Name as the title, or the raw skill string when the name is
        // blank.
        var title = LabelFor(step.Skill, step.Name);
        var intent = IntentFor(step, context);
        var command = CommandHintFor(step);
        var mistake = MistakeFor(step);
        var parameter = ParameterPhrase(step);
        // The voice text joins the untrimmed pieces, while the stored fields below keep trimmed
        // copies.
        var voice = VoiceTextFor(order, title, step, intent, command, parameter, mistake);

        return new TeachingScriptStep
        {
            Order = order,
            Skill = step.Skill,
            SourceFeature = step.SourceFeature,
            Title = title,
            VoiceText = voice,
            TeachingIntent = intent.Trim(),
            SolidWorksCommandHint = command.Trim(),
            CommonMistake = mistake.Trim(),
            KeyParameters = CoreParameters(step)
        };
    }

    /// <summary>
    /// The drawn-circle template ignores intent, command and parameter and speaks only its own
    /// wording plus the mistake text.
    /// </summary>
    private static string VoiceTextFor(int order, string title, SkillStep step, string intent, string command, string parameter, string mistake)
    {
        // Unlike the tables, this test ignores case, and it applies only when diameter_mm reads as
        // a number; otherwise the generic template below is used.
        if (string.Equals(step.Skill, "draw_circle_diameter_mm", StringComparison.OrdinalIgnoreCase)
            && TryGetNumber(step.Arguments, "diameter_mm", out var diameter))
        {
            var centerPhrase = CircleCenterPhrase(step);
            return $"第 {order} 步，{title}。这一步先别急着随手画，直接画一个直径 {FormatMm(diameter)} 毫米的圆{centerPhrase}。在草图工具栏选择圆，画完立刻用智能尺寸把直径标成 {FormatMm(diameter)} 毫米。{mistake}";
        }

        // The pieces are concatenated with no separator because each table sentence already ends
        // with its own full stop; the parameter piece is empty when the step has no key
        // parameters.
        return $"第 {order} 步，{title}。{intent}{command}{parameter}{mistake}";
    }

    private static string PartContext(StandardAnswer standard)
    {
        // Matches either the exact id or a title containing the part name, ignoring case.
        if (standard.StandardId == "part-gear-gear-1-high-speed-shaft"
            || standard.Title.Contains("齿轮1+高速轴", StringComparison.OrdinalIgnoreCase))
        {
            return "这是齿轮1与高速轴一体件，教学重点是先建立轴类回转主体，再建立齿轮轮齿、孔槽和修饰特征，学生要理解每个特征为什么选择这种建模方法。";
        }

        return "当前零件是 " + standard.Title + "，教学重点是按标准建模流程逐步完成特征树。";
    }

    private static string IntentFor(SkillStep step, string context)
    {
        // Matching is exact and case-sensitive; any skill not listed gets the generic sentence.
        return step.Skill switch
        {
            "create_new_part" => "先新建一个零件文件，作为后续所有特征的建模环境。" + context,
            "create_front_plane_sketch" => "在前视基准面进入草图，因为这一步需要建立正视方向的截面或轮廓。",
            "create_top_plane_sketch" => "在上视基准面进入草图，用来建立水平参考方向上的轮廓。",
            "create_right_plane_sketch" => "在右视基准面进入草图，用来建立侧向参考轮廓。",
            "create_face_sketch_by_signature" => "在已有实体面上新建草图，后续特征会依赖这个面的位置和方向。",
            "draw_circle_diameter_mm" => "绘制圆形轮廓，这是轴段、齿轮坯或孔特征的基础几何。",
            "draw_line_mm" => "绘制直线轮廓，用来限定截面边界或辅助构造。",
            "draw_center_line_mm" => "绘制中心线，作为旋转、对称或定位的参考。",
            "draw_arc_center_start_end_mm" => "绘制圆弧，形成齿形、过渡轮廓或局部曲线。",
            "draw_spline_points_mm" => "绘制样条曲线，用来表达非直线的齿形或过渡边界。",
            "exit_sketch" => "退出当前草图，让草图可以被后续特征命令调用。",
            "extrude_boss_mm" => "使用凸台拉伸生成实体材料，这是增加实体体积的步骤。",
            "extrude_cut_mm" => "使用切除拉伸去除材料，这是开孔、开槽或削减实体的步骤。",
            "create_revolve_boss_mm" => "使用旋转凸台生成轴对称实体，这比多次拉伸更符合轴类零件建模思路。",
            "create_revolve_cut_mm" => "使用旋转切除去除轴对称材料，适合环槽或回转凹陷。",
            "create_reference_axis" => "创建基准轴，给圆周阵列、旋转或装配定位提供稳定参考。",
            "create_helix_mm" => "创建螺旋线，作为扫描切除或齿形路径的参考曲线。",
            "swept_cut_profile_path" => "使用扫描切除沿路径去除材料，适合齿形或螺旋路径类特征。",
            "swept_cut_circular_profile_mm" => "使用扫描切除，用圆形截面沿路径去除材料。",
            "swept_boss_circular_profile_mm" => "使用扫描凸台，用圆形截面沿路径增加材料。",
            "circular_pattern_feature" => "使用圆周阵列复制种子特征，形成绕轴重复分布的结构。",
            "linear_pattern_feature_mm" => "使用线性阵列复制种子特征，形成等间距重复结构。",
            "mirror_feature_about_plane" => "使用镜像保证左右或前后对称，避免重复手工建模。",
            "fillet_edges_radius_mm" => "添加圆角，减少尖锐边并符合零件加工和装配要求。",
            "chamfer_edges_angle_distance_mm" => "添加倒角，便于装配导入并去除尖角。",
            _ => "按照标准特征树继续完成本步骤，重点保持建模方法和参数一致。"
        };
    }

    private static string CommandHintFor(SkillStep step)
    {
        // Both swept-cut skills share one hint because they map to the same SolidWorks command.
        return step.Skill switch
        {
            "create_new_part" => "在 SolidWorks 中点击新建，选择零件。",
            "create_front_plane_sketch" => "在特征树中选择前视基准面，然后点击草图。",
            "create_top_plane_sketch" => "在特征树中选择上视基准面，然后点击草图。",
            "create_right_plane_sketch" => "在特征树中选择右视基准面，然后点击草图。",
            "create_face_sketch_by_signature" => "选择模型上对应的实体面，然后点击草图。",
            "draw_circle_diameter_mm" => "在草图工具栏选择圆，并用智能尺寸标注直径。",
            "draw_line_mm" => "在草图工具栏选择直线，并按标准轮廓绘制。",
            "draw_center_line_mm" => "在草图工具栏选择中心线。",
            "draw_arc_center_start_end_mm" => "在草图工具栏选择圆弧命令。",
            "draw_spline_points_mm" => "在草图工具栏选择样条曲线。",
            "exit_sketch" => "点击退出草图。",
            "extrude_boss_mm" => "点击特征选项卡中的凸台/基体拉伸。",
            "extrude_cut_mm" => "点击特征选项卡中的拉伸切除。",
            "create_revolve_boss_mm" => "点击特征选项卡中的旋转凸台/基体。",
            "create_revolve_cut_mm" => "点击特征选项卡中的旋转切除。",
            "create_reference_axis" => "点击参考几何体，选择基准轴。",
            "create_helix_mm" => "点击曲线，选择螺旋线/涡状线。",
            "swept_cut_profile_path" or "swept_cut_circular_profile_mm" => "点击特征选项卡中的扫描切除。",
            "swept_boss_circular_profile_mm" => "点击特征选项卡中的扫描凸台/基体。",
            "circular_pattern_feature" => "点击特征选项卡中的圆周阵列。",
            "linear_pattern_feature_mm" => "点击特征选项卡中的线性阵列。",
            "mirror_feature_about_plane" => "点击特征选项卡中的镜像。",
            "fillet_edges_radius_mm" => "点击特征选项卡中的圆角。",
            "chamfer_edges_angle_distance_mm" => "点击特征选项卡中的倒角。",
            _ => "请在 SolidWorks 中选择与本步骤匹配的特征命令。"
        };
    }

    private static string MistakeFor(SkillStep step)
    {
        // Only feature-creating skills carry a specific warning; sketch and drawing skills fall
        // through to the reminder that the feature tree will be checked.
        return step.Skill switch
        {
            "extrude_boss_mm" => "注意这是增加材料，不能误用切除拉伸。",
            "extrude_cut_mm" => "注意这是去除材料，不能用抽壳、删除面或凸台拉伸替代。",
            "create_revolve_boss_mm" => "注意回转体优先使用旋转凸台，不要用多个拉伸堆出来。",
            "create_revolve_cut_mm" => "注意环槽类结构应使用旋转切除，不要用普通拉伸切除替代。",
            "swept_cut_profile_path" or "swept_cut_circular_profile_mm" => "注意扫描切除必须同时选对轮廓和路径，不能用放样或普通切除替代。",
            "circular_pattern_feature" => "注意阵列轴和数量必须正确，不能手工复制多个特征。",
            "mirror_feature_about_plane" => "注意镜像基准面要选对，否则对称方向会错。",
            "fillet_edges_radius_mm" => "注意圆角半径要和标准一致，不要漏选边线。",
            "chamfer_edges_angle_distance_mm" => "注意倒角距离和角度要和标准一致。",
            _ => "完成后系统会读取特征树，检查你使用的方法是否符合标准答案。"
        };
    }

    private static string ParameterPhrase(SkillStep step)
    {
        var parameters = CoreParameters(step);
        if (parameters.Count == 0) return "";
        // Example: extrude_cut_mm with depth_mm = 10.0 and through_all = false gives "关键参数是：拉伸深度 为
        // 10 毫米，完全贯穿 为 False。".
        return "关键参数是：" + string.Join("，", parameters.Select(pair => ParameterLabel(pair.Key) + " 为 " + FormatParameterValue(pair.Key, pair.Value))) + "。";
    }

    private static string CircleCenterPhrase(SkillStep step)
    {
        // Explicit cx_mm and cy_mm take precedence, and both must parse as numbers or this branch
        // is skipped.
        if (TryGetNumber(step.Arguments, "cx_mm", out var cx) && TryGetNumber(step.Arguments, "cy_mm", out var cy))
        {
            return $"，圆心放在 X 等于 {FormatMm(cx)} 毫米、Y 等于 {FormatMm(cy)} 毫米的位置";
        }

        // The model-space centre is used only when it is a List<object> of at least two numeric
        // items; any items past the second are ignored.
        if (step.Arguments.TryGetValue("center_model_mm", out var value)
            && value is List<object> center
            && center.Count >= 2
            && TryGetNumber(center[0], out var x)
            && TryGetNumber(center[1], out var y))
        {
            return $"，圆心参考坐标 X 等于 {FormatMm(x)} 毫米、Y 等于 {FormatMm(y)} 毫米";
        }

        // With no usable centre, the circle sentence runs straight into its full stop.
        return "";
    }

    private static string ParameterLabel(string key)
    {
        // count and count1 share the same spoken label; any key not listed is spoken as the raw
        // key.
        return key switch
        {
            "diameter_mm" => "直径",
            "depth_mm" => "拉伸深度",
            "height_mm" => "高度",
            "pitch_mm" => "螺距",
            "revolution" => "圈数",
            "radius_mm" => "半径",
            "distance_mm" => "距离",
            "angle_deg" => "角度",
            "count" => "数量",
            "count1" => "数量",
            "spacing1_mm" => "间距",
            "axis_name" => "阵列轴",
            "end_condition" => "终止条件",
            "end_condition_code" => "终止条件代码",
            "through_all" => "完全贯穿",
            _ => key
        };
    }

    private static string FormatParameterValue(string key, object? value)
    {
        // The unit comes from the key suffix: _mm adds 毫米 and _deg adds 度. A numeric string such
        // as "5" under depth_mm also becomes "5 毫米".
        if (TryGetNumber(value, out var number))
        {
            if (key.EndsWith("_mm", StringComparison.OrdinalIgnoreCase)) return FormatMm(number) + " 毫米";
            if (key.EndsWith("_deg", StringComparison.OrdinalIgnoreCase)) return FormatMm(number) + " 度";
            return FormatMm(number);
        }

        // Values that are not numbers, such as booleans, are spoken as their string form, and a
        // null value gives an empty string.
        return Convert.ToString(value) ?? "";
    }

    private static string FormatMm(double value)
    {
        // Values within 0.0005 of an integer print as that integer, so 12.0003 becomes "12".
        // Otherwise up to three decimals are kept, so 12.34567 becomes "12.346" and 12.25 stays
        // "12.25".
        return Math.Abs(value - Math.Round(value)) < 0.0005
            ? Math.Round(value).ToString("0")
            : value.ToString("0.###");
    }

    private static bool TryGetNumber(Dictionary<string, object?> values, string key, out double number)
    {
        // A missing key leaves number at 0 and returns false.
        number = 0;
        return values.TryGetValue(key, out var value) && TryGetNumber(value, out number);
    }

    internal static bool TryGetNumber(object? value, out double number)
    {
        number = 0;
        try
        {
            switch (value)
            {
                case double d:
                    number = d;
                    return true;
                case float f:
                    number = f;
                    return true;
                case int i:
                    number = i;
                    return true;
                case long l:
                    number = l;
                    return true;
                case decimal m:
                    // Converting decimal to double can lose precision beyond about 15 significant
                    // digits.
                    number = (double)m;
                    return true;
                case string s:
                    // Parses with the current culture; text that does not parse returns false with
                    // number left at 0.
                    return double.TryParse(s, out number);
                default:
                    // Any other type, such as short, byte or bool, is treated as not numeric.
                    return false;
            }
        }
        catch
        {
            return false;
        }
    }

    internal static Dictionary<string, object?> CoreParameters(SkillStep step)
    {
        // These names are the arguments each skill treats as key parameters; skills not listed
        // have none.
        string[] names = step.Skill switch
        {
            "extrude_boss_mm" or "extrude_cut_mm" => new[] { "depth_mm", "end_condition", "end_condition_code", "through_all" },
            "draw_circle_diameter_mm" => new[] { "diameter_mm" },
            "create_revolve_boss_mm" or "create_revolve_cut_mm" => new[] { "angle_deg" },
            "create_helix_mm" => new[] { "height_mm", "pitch_mm", "revolution" },
            "swept_cut_circular_profile_mm" or "swept_boss_circular_profile_mm" => new[] { "diameter_mm" },
            "circular_pattern_feature" => new[] { "count", "angle_deg", "axis_name" },
            "linear_pattern_feature_mm" => new[] { "count1", "spacing1_mm" },
            "fillet_edges_radius_mm" => new[] { "radius_mm" },
            "chamfer_edges_angle_distance_mm" => new[] { "distance_mm", "angle_deg" },
            _ => Array.Empty<string>()
        };

        // Only names present in Arguments are kept, including those whose value is null, which
        // ParameterPhrase then speaks as an empty value.
        return names.Where(step.Arguments.ContainsKey).ToDictionary(key => key, key => step.Arguments[key]);
    }

    public static string LabelFor(string skill, string fallback)
    {
        // Public so other code can reuse the same step titles; unknown skills fall back to the
        // given name, or to the skill string when that name is blank.
        return skill switch
        {
            "create_new_part" => "新建零件",
            "create_front_plane_sketch" => "前视基准面草图",
            "create_top_plane_sketch" => "上视基准面草图",
            "create_right_plane_sketch" => "右视基准面草图",
            "create_face_sketch_by_signature" => "实体面草图",
            "draw_circle_diameter_mm" => "绘制圆并标注直径",
            "draw_line_mm" => "绘制直线",
            "draw_center_line_mm" => "绘制中心线",
            "draw_arc_center_start_end_mm" => "绘制圆弧",
            "draw_spline_points_mm" => "绘制样条曲线",
            "exit_sketch" => "退出草图",
            "extrude_boss_mm" => "凸台拉伸",
            "extrude_cut_mm" => "切除拉伸",
            "create_revolve_boss_mm" => "旋转凸台",
            "create_revolve_cut_mm" => "旋转切除",
            "create_reference_axis" => "创建基准轴",
            "create_helix_mm" => "创建螺旋线",
            "swept_cut_profile_path" => "扫描切除",
            "swept_cut_circular_profile_mm" => "扫描切除",
            "swept_boss_circular_profile_mm" => "扫描凸台",
            "circular_pattern_feature" => "圆周阵列",
            "linear_pattern_feature_mm" => "线性阵列",
            "mirror_feature_about_plane" => "镜像特征",
            "fillet_edges_radius_mm" => "圆角",
            "chamfer_edges_angle_distance_mm" => "倒角",
            _ => string.IsNullOrWhiteSpace(fallback) ? skill : fallback
        };
    }

    /// <summary>
    /// Gives a minimal instruction built only from the step label, without intent, command,
    /// parameter or mistake text.
    /// </summary>
    public static string FallbackVoiceText(SkillStep step)
    {
        return "请在 SolidWorks 中完成：" + LabelFor(step.Skill, step.Name) + "。系统会检查特征树中的方法和关键参数。";
    }
}

/// <summary>
/// Holds the result of Design: the standard's id and title, a summary and one entry per step.
/// </summary>
internal sealed class TeachingScript
{
    public string StandardId { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// Design always sets this to the same fixed role string.
    /// </summary>
    public string Role { get; set; } = "";
    public string Summary { get; set; } = "";
    /// <summary>
    /// Holds one entry per standard step, in the same order, with Order running from 1.
    /// </summary>
    public List<TeachingScriptStep> Steps { get; set; } = new();
}

internal sealed class TeachingScriptStep
{
    public int Order { get; set; }
    public string Skill { get; set; } = "";
    public string SourceFeature { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// The full spoken sentence; the three fields below hold trimmed copies of the pieces it was
    /// built from.
    /// </summary>
    public string VoiceText { get; set; } = "";
    public string TeachingIntent { get; set; } = "";
    public string SolidWorksCommandHint { get; set; } = "";
    public string CommonMistake { get; set; } = "";
    /// <summary>
    /// The same subset of raw argument values that CoreParameters selects for the step's skill.
    /// </summary>
    public Dictionary<string, object?> KeyParameters { get; set; } = new();
}
