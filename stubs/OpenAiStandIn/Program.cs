// Stand-in for the OpenAI-compatible AI service, for runs on loopback only. It answers
// POST /chat/completions and POST /responses in the shapes of those APIs, with text computed from
// the prompt: for a mechanical judgement prompt, one "- 判定：" block per candidate rule it lists;
// otherwise a JSON object naming what the prompt asks about.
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
    return rules.Count > 0 ? Judge(prompt, rules) : Describe(prompt, imageCount);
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
