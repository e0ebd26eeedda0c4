// Stand-in for the OpenAI-compatible AI service, for runs on loopback only. It answers
// POST /chat/completions and POST /responses in the shapes of those APIs, with text computed from
// the prompt: for a mechanical judgement prompt, one "- 判定：" block per candidate rule it lists;
// for a prompt that asks for strict JSON, its JSON skeleton filled from what the prompt names;
// for a prompt that asks for "## n." sections, those sections with one needs_review item per
// candidate it names; otherwise a JSON object naming what the prompt asks about.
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
    var rules = Regex.Matches(prompt, @"(?m)^###\s+(1[89]\.\d+(?:\.\d+)*)\s+(.+?)\s*$");
    if (rules.Count > 0) return Judge(prompt, rules);
    if (Skeleton(prompt) is JsonObject skeleton) return Fill(skeleton, prompt, imageCount);
    var sections = Regex.Matches(prompt, @"(?m)^##\s+(\d+\.\s*\S+)\s*$").Select(match => match.Groups[1].Value).Distinct().ToList();
    return sections.Count > 0 ? Sections(sections, prompt) : Describe(prompt, imageCount);
}

// One block per candidate rule: "触犯" when the unit's facts share enough of the rule's bad_if
// wording (two-character terms), else "需复核".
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
        answer.AppendLine($"- 判定：{(shared >= 4 ? "触犯" : "需复核")}");
        answer.AppendLine($"- 对应禁忌：{rules[i].Groups[1].Value} {rules[i].Groups[2].Value}");
        answer.AppendLine($"- 问题部位：{location}");
        answer.AppendLine($"- 为什么错：局部事实与规则的不良情形有 {shared} 处共同描述：{badIf}");
        answer.AppendLine($"- 建议：{Line(section, "good_if")}");
        answer.AppendLine();
    }
    return answer.ToString().TrimEnd();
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

// The candidate ids the prompt carries (tolerance, roughness) and the representation chunks it cites.
static (List<string> Annotation, List<string> Representation) Candidates(string prompt) =>
    (Regex.Matches(prompt, "\"candidate_id\"\\s*:\\s*\"((?:missing_)?(?:tolerance|roughness)_[^\"]+)\"").Select(m => m.Groups[1].Value).Distinct().ToList(),
     Regex.Matches(prompt, "\"chunk_id\"\\s*:\\s*\"(rep-[^\"]+)\"").Select(m => m.Groups[1].Value).Distinct().ToList());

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

// The requested "## n." sections, each with one needs_review item per candidate of its kind.
static string Sections(List<string> sections, string prompt)
{
    var (annotation, representation) = Candidates(prompt);
    var answer = new StringBuilder();
    foreach (var section in sections)
    {
        answer.AppendLine("## " + section).AppendLine();
        var ids = section.Contains("标注") || section.Contains("annotation", StringComparison.OrdinalIgnoreCase) ? annotation : representation;
        foreach (var id in ids)
        {
            answer.AppendLine("- 判定：needs_review").AppendLine($"- 问题部位：{id}").AppendLine("- 依据：候选问题与检索到的知识块")
                .AppendLine("- 为什么错：证据不足以确定，需要复核").AppendLine("- 修改建议：核对接口功能与标准后确认").AppendLine();
        }
        if (ids.Count == 0) answer.AppendLine("- 判定：pass").AppendLine();
    }
    return answer.ToString().TrimEnd();
}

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
