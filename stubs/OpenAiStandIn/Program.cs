// Stand-in for the OpenAI-compatible AI service, for runs on loopback only. It answers
// POST /chat/completions and POST /responses in the shapes of those APIs, with text computed from
// the prompt: for a mechanical judgement prompt, one "- 判定：" block per candidate rule it lists
// whose bad_if the unit's facts touch, or the prompt's no-findings line when none is left;
// for a prompt that asks for strict JSON, its JSON skeleton filled from what the prompt names;
// for a prompt that asks for "## n." sections, those sections with one item per candidate it
// names, its verdict and reasons taken from that candidate's facts; otherwise a JSON object
// naming what the prompt asks about.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/chat/completions", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Results.Json(Error("missing bearer token"), statusCode: 401);
    var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
    var parts = (body["messages"] as JsonArray ?? new JsonArray()).SelectMany(message => Parts(message?["content"])).ToList();
    var text = Reply(string.Join("\n", parts.Where(part => part.Type == "text").Select(part => part.Text)), parts.Count(part => part.Type != "text"));
    return Results.Json(new JsonObject
    {
        ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        ["object"] = "chat.completion",
        ["model"] = (string?)body["model"] ?? "",
        ["choices"] = new JsonArray(new JsonObject
        {
            ["index"] = 0,
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = text },
            ["finish_reason"] = "stop"
        })
    });
});

app.MapPost("/responses", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Results.Json(Error("missing bearer token"), statusCode: 401);
    var body = await JsonNode.ParseAsync(request.Body) as JsonObject ?? new JsonObject();
    var input = body["input"];
    var parts = input is JsonArray messages ? messages.SelectMany(message => Parts(message?["content"])).ToList() : Parts(input).ToList();
    var text = Reply(string.Join("\n", parts.Where(part => part.Type == "text").Select(part => part.Text)), parts.Count(part => part.Type != "text"));
    return Results.Json(new JsonObject
    {
        ["id"] = "resp_" + Guid.NewGuid().ToString("N"),
        ["object"] = "response",
        ["status"] = "completed",
        ["model"] = (string?)body["model"] ?? "",
        ["output"] = new JsonArray(new JsonObject
        {
            ["type"] = "message",
            ["role"] = "assistant",
            ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = text })
        })
    });
});

app.Run();

static bool Authorized(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var value && value.StartsWith("Bearer ") && value.Length > "Bearer ".Length;

static JsonObject Error(string message) => new() { ["error"] = new JsonObject { ["message"] = message, ["type"] = "invalid_request_error" } };

// Text parts are "text"/"input_text"; everything else (image_url, input_image) counts as an image.
static IEnumerable<(string Type, string Text)> Parts(JsonNode? content)
{
    if (content is JsonValue value) return new[] { ("text", value.ToString()) };
    return (content as JsonArray ?? new JsonArray()).Select(part => (string?)part?["type"] is "text" or "input_text"
        ? ("text", (string?)part?["text"] ?? "")
        : ("image", ""));
}

static string Reply(string prompt, int imageCount)
{
    var rules = Regex.Matches(prompt, @"(?m)^###\s+((?:1[89]|2[0-4])\.\d+(?:\.\d+)*)\s+(.+?)\s*$");
    if (rules.Count > 0) return Judge(prompt, rules);
    if (Skeleton(prompt) is JsonObject skeleton) return Fill(skeleton, prompt, imageCount);
    var sections = Regex.Matches(prompt, @"(?m)^##\s+(\d+\.\s*\S+)\s*$").Select(match => match.Groups[1].Value).Distinct().ToList();
    return sections.Count > 0 ? Sections(sections, prompt) : Describe(prompt, imageCount);
}

// One block per candidate rule: "触犯" when the unit's facts share enough of the rule's bad_if
// wording (two-character terms), "需复核" when they share a little; a rule they share fewer than
// two terms with is left out, and with none left the answer is the line the prompt asks for.
static string Judge(string prompt, MatchCollection rules)
{
    string Line(string text, string label) => Regex.Match(text, @"(?m)^-\s*" + Regex.Escape(label) + @"\s*[:：]\s*(.*?)\s*$").Groups[1].Value;
    var unitPart = prompt[..rules[0].Index];
    var location = $"{Line(unitPart, "零件")} {Line(unitPart, "锚点")}".Trim();
    var facts = Terms(Line(unitPart, "检索句") + Line(unitPart, "事实包"));
    var answer = new StringBuilder();
    for (var i = 0; i < rules.Count; i++)
    {
        var end = i + 1 < rules.Count ? rules[i + 1].Index : prompt.Length;
        var section = prompt[rules[i].Index..end];
        var badIf = Line(section, "bad_if");
        var shared = Terms(badIf).Count(facts.Contains);
        if (shared < 2) continue;
        answer.AppendLine($"- 判定：{(shared >= 4 ? "触犯" : "需复核")}");
        answer.AppendLine($"- 对应禁忌：{rules[i].Groups[1].Value} {rules[i].Groups[2].Value}");
        answer.AppendLine($"- 问题部位：{location}");
        answer.AppendLine($"- 为什么错：局部事实与规则的不良情形有 {shared} 处共同描述：{badIf}");
        answer.AppendLine($"- 建议：{Line(section, "good_if")}");
        answer.AppendLine();
    }
    return answer.Length > 0 ? answer.ToString().TrimEnd() : Regex.Match(prompt, @"(?m)只输出这一行\s*[:：]\s*(.+?)\s*$").Groups[1].Value;
}

// The JSON object that follows "严格 JSON" / "strict JSON" in the prompt.
static JsonObject? Skeleton(string prompt)
{
    var marker = Regex.Match(prompt, "严格 JSON|strict JSON", RegexOptions.IgnoreCase);
    if (!marker.Success) return null;
    var start = prompt.IndexOf('{', marker.Index);
    for (int depth = 0, i = start; start >= 0 && i < prompt.Length; i++)
    {
        depth += prompt[i] == '{' ? 1 : prompt[i] == '}' ? -1 : 0;
        if (depth == 0) return JsonNode.Parse(prompt[start..(i + 1)]) as JsonObject;
    }
    return null;
}

// The candidate ids the prompt carries (tolerance, roughness) and the representation chunks it
// cites or candidates it lists.
static (List<string> Annotation, List<string> Representation) Candidates(string prompt) =>
    (Regex.Matches(prompt, "\"candidate_id\"\\s*:\\s*\"((?:missing_)?(?:tolerance|roughness)_[^\"]+)\"").Select(m => m.Groups[1].Value).Distinct().ToList(),
     Regex.Matches(prompt, "\"(?:chunk_id|candidate_id)\"\\s*:\\s*\"(rep-[^\"]+)\"").Select(m => m.Groups[1].Value).Distinct().ToList());

// Each empty array of the skeleton gets entries derived from the prompt.
static string Fill(JsonObject skeleton, string prompt, int imageCount)
{
    var (annotation, representation) = Candidates(prompt);
    JsonObject Candidate(string id, string layer) => new()
    {
        ["candidate_id"] = id,
        ["layer"] = layer,
        ["issue_type"] = id.Contains("roughness") ? "roughness_review" : id.Contains("tolerance") ? "tolerance_review" : id,
        ["view_location_hint"] = "",
        ["visual_evidence"] = $"{imageCount} 张图片",
        ["supplemental_facts_used"] = new JsonArray(id),
        ["missing_facts"] = new JsonArray(),
        ["retrieval_query"] = id.Contains("roughness") ? "roughness Ra 粗糙度" : id.Contains("tolerance") ? "tolerance fit 配合 公差" : id,
        ["confidence"] = "low"
    };
    foreach (var (key, value) in skeleton.ToList())
    {
        if (value is not JsonArray { Count: 0 } || key == "format_errors") continue;
        var items = key switch
        {
            "annotation_errors" => annotation.Select(id => (JsonNode?)Candidate(id, "annotation")),
            "tolerance_assessments" => annotation.Where(id => id.Contains("tolerance")).Select(id => (JsonNode?)Candidate(id, "annotation")),
            "roughness_assessments" => annotation.Where(id => id.Contains("roughness")).Select(id => (JsonNode?)Candidate(id, "annotation")),
            "representation_errors" => representation.Select(id => (JsonNode?)Candidate(id, "representation")),
            _ => Regex.Match(prompt, $@"(?m){Regex.Escape(key)}\s*[：:]\s*(.+)$") is { Success: true } line
                ? line.Groups[1].Value.Split('、', '，').Select(item => (JsonNode?)item.Trim())
                : new JsonNode?[] { $"{key}: {imageCount} 张图片" }
        };
        skeleton[key] = new JsonArray(items.ToArray());
    }
    return skeleton.ToJsonString();
}

// The requested "## n." sections: the annotation section holds one block per tolerance or roughness
// candidate in the format the prompt gives for it, the other one block per representation
// candidate; each verdict and reason is derived from that candidate's own facts in the prompt,
// under the rules the prompt states.
static string Sections(List<string> sections, string prompt)
{
    var (annotation, representation) = Candidates(prompt);
    var answer = new StringBuilder();
    foreach (var section in sections)
    {
        answer.AppendLine("## " + section).AppendLine();
        var isAnnotation = section.Contains("标注") || section.Contains("annotation", StringComparison.OrdinalIgnoreCase);
        var ids = isAnnotation ? annotation : representation;
        foreach (var id in ids)
        {
            answer.AppendLine(!isAnnotation ? Representation(prompt, id) : id.Contains("tolerance") ? Tolerance(prompt, id) : Roughness(prompt, id)).AppendLine();
        }
        if (ids.Count == 0) answer.AppendLine("- 判定：pass").AppendLine();
    }
    return answer.ToString().TrimEnd();
}

// A tolerance candidate: missing for an interface without tolerance; needs_review whenever the
// prompt's rules ask for it (binding by diameter only or none, several interfaces, a one-sided
// designation, parse warnings, no interface function, no retrieved rule); else correct.
static string Tolerance(string prompt, string id)
{
    var facts = Facts(prompt, "candidate_id", id);
    var chunks = Chunks(prompt, id);
    var interfaces = Values(facts, "interface_group_id");
    var components = Join(Pair(facts, "component").Distinct());
    var (binding, text, size) = (Value(facts, "binding_status"), Value(facts, "text"), Value(facts, "nominal_size_mm"));
    var warnings = Values(facts, "parse_warnings");
    var reasons = id.StartsWith("missing_")
        ? new List<string> { $"接口 {Join(interfaces)}（{components}，直径 {Value(facts, "diameter_mm")} mm）在图中没有公差标注" }
        : Reasons(facts, chunks,
            (binding.Contains("diameter_only"), $"{text} 只凭名义尺寸 {size} mm 绑定到三维接口（{binding}）"),
            (binding.StartsWith("no_"), $"{text} 没有可绑定的三维接口（{binding}）"),
            (interfaces.Count > 1, $"名义尺寸 {size} mm 对应 {interfaces.Count} 个三维接口：{Join(interfaces)}"),
            (Value(facts, "fit_completeness") == "single_designation", $"{text} 只有单边公差带 {Value(facts, "fit_code")}"),
            (warnings.Count > 0, $"{text} 的解析警告：{Join(warnings)}"));
    var verdict = id.StartsWith("missing_") ? "missing" : reasons.Count > 0 ? "needs_review" : "correct";
    if (verdict == "correct") reasons.Add($"接口 {Join(interfaces)}、名义尺寸 {size} mm、DWG 标注 {text} 与知识规则 {Join(chunks)} 四方证据闭合");
    return string.Join("\n",
        $"- 公差候选ID：{id}",
        $"- 判定：{verdict}",
        verdict == "missing" ? "- DWG图元：无" : $"- DWG图元：handle {Or(Value(facts, "handle"))}、原文 {Or(text)}、名义尺寸 {Or(size)}、尺寸类型 {Or(Value(facts, "dimension_kind"))}",
        $"- 已解析公差：孔公差带 {Or(Value(facts, "hole_tolerance_designation"))}、轴公差带 {Or(Value(facts, "shaft_tolerance_designation"))}、上偏差 {Or(Value(facts, "upper_deviation_mm"))}、下偏差 {Or(Value(facts, "lower_deviation_mm"))}",
        $"- 三维接口证据：{Or(Join(interfaces))}、{Or(Join(Values(facts, "contact_ids")))}、{Or(components)}、直径 {Or(Join(Values(facts, "diameter_mm")))}",
        $"- 接口功能与预期配合意图：{Or(Value(facts, "function_binding_status"))}；{Or(Value(facts, "expected_fit_intent"))}",
        $"- 知识依据：{Or(Join(chunks))}",
        $"- 证据链与推理：{string.Join("；", reasons)}",
        $"- 置信度：{(verdict == "needs_review" ? "low" : "medium")}",
        $"- 其他可能解释：{(interfaces.Count > 1 ? $"标注可能属于 {Join(interfaces)} 中的另一个接口" : "无")}",
        $"- 缺失事实：{Or(Join(Values(facts, "missing_facts")))}");
}

// A roughness candidate: missing for an interface surface without a mark; needs_review when the
// mark is bound to no interface, is the global "其余" mark, or has no interface function or rule.
static string Roughness(string prompt, string id)
{
    var facts = Facts(prompt, "candidate_id", id);
    var chunks = Chunks(prompt, id);
    var interfaces = Join(Values(facts, "interface_group_id"));
    var components = Join(Pair(facts, "component").Distinct());
    var (binding, text) = (Value(facts, "binding_status"), Value(facts, "text"));
    var reasons = id.StartsWith("missing_")
        ? new List<string> { $"接口 {interfaces}（{components}）的接触面（{Join(Pair(facts, "surface_process_role"))}）没有粗糙度标注" }
        : Reasons(facts, chunks,
            (binding.StartsWith("no_"), $"{text} 没有绑定到三维接口面（{binding}）"),
            (Value(facts, "scope").Contains("global"), $"{text} 是全局“其余”标注，不能覆盖关键配合面"));
    var verdict = id.StartsWith("missing_") ? "missing" : reasons.Count > 0 ? "needs_review" : "correct";
    if (verdict == "correct") reasons.Add($"{text} 落在接口 {interfaces} 的面上，与知识规则 {Join(chunks)} 一致");
    return string.Join("\n",
        $"- 粗糙度候选ID：{id}",
        $"- 判定：{verdict}",
        verdict == "missing" ? "- DWG图元：无" : $"- DWG图元：handle {Or(Value(facts, "handle"))}、原文 {Or(text)}、{Or(Value(facts, "parameter"))} {Or(Value(facts, "value_um"))} μm、{Or(Value(facts, "scope"))}",
        $"- 目标表面：{Or(components)}、face {Or(Join(Pair(facts, "face")))}、{Or(interfaces)}",
        $"- 接口功能和连接方式：{Or(Value(facts, "function_binding_status"))}、相对运动 {Or(Value(facts, "relative_motion_intent"))}",
        $"- 期望粗糙度范围及知识 chunk_id：{Or(Join(chunks))}",
        $"- 证据链与推理：{string.Join("；", reasons)}",
        $"- 置信度、其他解释、缺失事实：{(verdict == "needs_review" ? "low" : "medium")}；无；{Or(Join(Values(facts, "missing_facts")))}");
}

// A representation candidate: only images and the retrieved rule speak of it, so it is reviewed.
static string Representation(string prompt, string id)
{
    var facts = Facts(prompt, "candidate_id", id);
    var rule = Facts(prompt, "chunk_id", id);
    return string.Join("\n",
        "- 判定：needs_review",
        $"- 问题部位：{id} {Value(facts, "view_location_hint")}".TrimEnd(),
        $"- 依据：{Or(Join(Chunks(prompt, id)))} {Value(rule, "dynamic_scout_block")}".TrimEnd(),
        $"- 为什么错：{Value(facts, "issue_type")} 只有 {Or(Value(facts, "visual_evidence"))} 作为证据，没有结构化几何事实，需对照规则复核",
        $"- 修改建议：{Or(Value(rule, "rule_text"))}");
}

// The prompt's JSON text about one id: from its first "key": "id" to the next candidate or the
// end of that block.
static string Facts(string prompt, string key, string id)
{
    var match = Regex.Match(prompt, $"\"{key}\"\\s*:\\s*\"{Regex.Escape(id)}\"");
    if (!match.Success) return "";
    var rest = prompt[(match.Index + match.Length)..];
    return rest[..new[] { rest.IndexOf("\"candidate_id\"", StringComparison.Ordinal), rest.IndexOf("\n\n", StringComparison.Ordinal), rest.Length }.Where(i => i >= 0).Min()];
}

// Every value of a key in that text, array items included: strings unescaped, numbers as written.
static List<string> Values(string facts, string key) =>
    Regex.Matches(facts, $"\"{key}\"" + @"\s*:\s*(\[[^\]]*|""(?:[^""\\]|\\.)*""|[^,\s\]}]+)")
        .SelectMany(match => Regex.Matches(match.Groups[1].Value, @"""(?:[^""\\]|\\.)*""|[^,\s\[\]""]+").Select(item => item.Value))
        .Select(item => item.StartsWith('"') ? JsonNode.Parse(item)!.GetValue<string>() : item)
        .Where(item => item is not ("null" or ""))
        .Distinct()
        .ToList();

static string Value(string facts, string key) => Values(facts, key).FirstOrDefault() ?? "";

// The values of a key's two sides, "<key>_a" then "<key>_b".
static IEnumerable<string> Pair(string facts, string key) => Values(facts, key + "_a").Concat(Values(facts, key + "_b"));

// The reasons to review a candidate: no facts about it, the findings of its kind, no interface
// function, no retrieved rule.
static List<string> Reasons(string facts, List<string> chunks, params (bool Found, string Reason)[] findings) =>
    findings.Prepend((Found: facts.Length == 0, Reason: "提示中没有该候选的事实"))
        .Append((Found: Value(facts, "function_binding_status") == "not_found", Reason: "接口功能未找到（function_binding_status=not_found）"))
        .Append((Found: chunks.Count == 0, Reason: "没有检索到该候选的知识规则"))
        .Where(finding => finding.Found)
        .Select(finding => finding.Reason)
        .ToList();

// The chunk ids the retrieval results carry for a candidate: each result names its chunk first
// and its candidate last.
static List<string> Chunks(string prompt, string id) =>
    Regex.Matches(prompt, @"""chunk_id""\s*:\s*""([^""]+)""[\s\S]*?""candidate_id""\s*:\s*""([^""]+)""")
        .Where(match => match.Groups[2].Value == id)
        .Select(match => match.Groups[1].Value)
        .Distinct()
        .ToList();

static string Join(IEnumerable<string> items) => string.Join("、", items);

static string Or(string text) => string.IsNullOrWhiteSpace(text) ? "无" : text;

static HashSet<string> Terms(string text)
{
    var terms = new HashSet<string>();
    foreach (Match run in Regex.Matches(text, @"[\u4e00-\u9fff]{2,}"))
    {
        for (var i = 0; i + 2 <= run.Value.Length; i++) terms.Add(run.Value.Substring(i, 2));
    }
    return terms;
}

// A JSON object naming what the prompt asks about: its first line and its headings.
static string Describe(string prompt, int imageCount)
{
    var lines = prompt.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    return new JsonObject
    {
        ["status"] = "ok",
        ["task"] = lines.FirstOrDefault() ?? "",
        ["sections"] = new JsonArray(lines.Where(line => line.StartsWith('#')).Select(line => (JsonNode?)line.TrimStart('#', ' ')).ToArray()),
        ["image_count"] = imageCount
    }.ToJsonString();
}
