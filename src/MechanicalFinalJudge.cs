/*
 * Sends each retrieved unit that has candidate rules to the AI service, one prompt per unit, and
 * gathers the answers into a Markdown report and a JSON summary in outputDir. CallPerUnitAsync
 * runs the units one after another and reports progress through the two optional callbacks. For
 * each unit it uses BuildUnitPrompt, which assembles the unit's fields, the local subgraphs of the
 * same component from the parsed semantic graph, and each candidate rule's verification fields. A
 * unit with no candidates is recorded as skipped and never sent. A non-ok answer marks the whole
 * run as error, but the loop carries on and both files are still written.
 */
using System.Text;
using System.Text.Json;

/// <summary>
/// The AI's final judgement: one prompt per retrieved unit with its candidate rules, its fact
/// bundle and its evidence images; the answers are joined into final_ai_diagnostic_report.md in
/// the block format BuildFinalIssues reads.
/// </summary>
internal static class MechanicalFinalJudge
{
    /// <summary>
    /// Caps the joined subgraph JSON placed in one prompt. The cut is by character count, so a
    /// longer text ends part way through an object.
    /// </summary>
    private const int MaxSubgraphChars = 4000;

    // The one line the AI answers for a unit in which no rule is violated or doubtful.
    private const string NoFindingsLine = "未发现触犯或需复核的规则";

    /// <summary>
    /// Each call is awaited before the next unit starts, so the callbacks fire in unit order.
    /// onUnitStarted gets the zero-based index and onUnitCompleted gets the count done so far: for
    /// the first of three units, (unit, 0, 3) and then (unit, 1, 3).
    /// </summary>
    public static async Task<MechanicalFinalJudgeResult> CallPerUnitAsync(
        string model,
        string apiKey,
        string baseUrl,
        string apiMode,
        string proxy,
        string semanticGraphJson,
        MechanicalKnowledgeRetrievalResult retrieval,
        string outputDir,
        IReadOnlyDictionary<string, List<MechanicalEvidenceImage>> imagesByUnit,
        int maxImages,
        Action<MechanicalRetrievedUnit, int, int>? onUnitStarted,
        Action<MechanicalRetrievedUnit, int, int>? onUnitCompleted)
    {
        // Created up front because both output files are written here. The unit_responses
        // subfolder is only named below and is not created by this method.
        Directory.CreateDirectory(outputDir);
        // A blank graph is parsed as {} so that parsing does not throw and BuildUnitPrompt gets an
        // object root. The document is disposed when the method ends, which is why every prompt is
        // built inside this scope.
        using var graph = JsonDocument.Parse(string.IsNullOrWhiteSpace(semanticGraphJson) ? "{}" : semanticGraphJson);
        // The report starts with one heading, and ok answers are appended after it as blocks
        // separated by blank lines.
        var report = new StringBuilder("# 机械设计查错结果").AppendLine().AppendLine();
        var unitSummaries = new List<object>();
        var failures = new List<string>();
        var total = retrieval.Units.Count;
        for (var index = 0; index < total; index++)
        {
            var unit = retrieval.Units[index];
            onUnitStarted?.Invoke(unit, index, total);
            // These defaults describe a unit with no candidates, whose summary entry keeps an
            // empty raw response path.
            var status = "skipped";
            var message = "no candidate rule for this unit";
            var rawResponsePath = "";
            if (unit.Candidates.Count > 0)
            {
                // A unit missing from imagesByUnit gets an empty list both for the image names in
                // the prompt and for the images sent.
                imagesByUnit.TryGetValue(unit.UnitKey, out var images);
                // Named by the one-based unit position, so unit index 0 writes 001.json. Three
                // digits keep the names in order up to 999 units.
                rawResponsePath = Path.Combine(outputDir, "unit_responses", $"{index + 1:000}.json");
                var answer = await DrawingAssemblyAiClient.CallAsync(
                    model, apiKey, baseUrl, apiMode, proxy, BuildUnitPrompt(unit, graph.RootElement, images ?? new()), images ?? new(), maxImages, rawResponsePath);
                status = answer.Status;
                message = answer.Message;
                // Only an exact match after trimming counts as no findings. Any other ok text,
                // including that line with extra words, goes into the report as it stands.
                if (answer.Status == "ok" && answer.Text.Trim() == NoFindingsLine)
                {
                    message = "no violated rule";
                }
                else if (answer.Status == "ok")
                {
                    report.AppendLine(answer.Text.Trim()).AppendLine();
                }
                else
                {
                    // A failed unit adds its key and message to the failure list, and its text is
                    // not written to the report.
                    failures.Add($"{unit.UnitKey}: {answer.Message}");
                }
            }

            // Every unit, whether skipped or sent, gets one entry, so the entries line up with
            // retrieval.Units by position.
            unitSummaries.Add(new
            {
                unit_key = unit.UnitKey,
                candidate_rule_ids = unit.Candidates.Select(candidate => candidate.RuleId).ToList(),
                status,
                message,
                raw_response_path = rawResponsePath
            });
            onUnitCompleted?.Invoke(unit, index + 1, total);
        }

        // One failed unit is enough to make the overall status error. Skipped units and units with
        // no findings do not count as failures.
        var overallStatus = failures.Count == 0 ? "ok" : "error";
        var finalReportPath = Path.Combine(outputDir, "final_ai_diagnostic_report.md");
        var responsePath = Path.Combine(outputDir, "final_ai_diagnostic_response.json");
        // Written without a byte order mark. TrimEnd plus one newline means a run with no findings
        // leaves just the heading line.
        await File.WriteAllTextAsync(finalReportPath, report.ToString().TrimEnd() + Environment.NewLine, new UTF8Encoding(false));
        // The summary holds each unit's status and message, so skipped, no-finding and failed
        // units, none of which reach the Markdown report, can still be told apart here.
        await File.WriteAllTextAsync(responsePath, JsonSerializer.Serialize(new
        {
            schema = "mechanical_final_judgement_per_unit_v1",
            status = overallStatus,
            model,
            knowledge_scope = retrieval.KnowledgeScope,
            unit_count = total,
            units = unitSummaries
        }, MechanicalJsonOptions.Default), new UTF8Encoding(false));

        // On failure the message is every failed "key: message" joined by semicolons.
        // RawResponsePath points at the JSON summary, not at any one unit's response.
        return new MechanicalFinalJudgeResult
        {
            Status = overallStatus,
            Message = failures.Count == 0 ? $"AI judged {total} local units." : string.Join("; ", failures),
            FinalReportPath = finalReportPath,
            RawResponsePath = responsePath
        };
    }

    /// <summary>
    /// Builds the prompt in order: instructions, the unit's own facts, same-component subgraphs,
    /// then one section per candidate rule. The no-findings wording comes from NoFindingsLine, so
    /// the exact-match test in CallPerUnitAsync agrees with what the prompt asks for.
    /// </summary>
    private static string BuildUnitPrompt(MechanicalRetrievedUnit unit, JsonElement graph, IReadOnlyList<MechanicalEvidenceImage> images)
    {
        var prompt = new StringBuilder();
        prompt.AppendLine("你是机械设计查错专家。请只依据下面的局部单元事实、附带的证据图片和候选禁忌规则，逐条判定该局部单元是否触犯规则。");
        prompt.AppendLine("对触犯或需要复核的每条规则输出一个块，格式严格如下，不触犯的规则不要输出：");
        // These five labelled lines make up each answer block. Ok answers go into the report
        // unaltered, so changing a label here changes the report's format.
        prompt.AppendLine("- 判定：触犯 / 需复核");
        prompt.AppendLine("- 对应禁忌：<规则编号> <规则标题>");
        prompt.AppendLine("- 问题部位：<零件与部位>");
        prompt.AppendLine("- 为什么错：<依据事实的理由>");
        prompt.AppendLine("- 建议：<修改建议>");
        prompt.AppendLine($"若没有触犯或需复核的规则，只输出这一行：{NoFindingsLine}");
        prompt.AppendLine();
        prompt.AppendLine("## 局部单元");
        prompt.AppendLine($"- unit_key: {unit.UnitKey}");
        prompt.AppendLine($"- 零件: {unit.InstanceName} ({unit.ComponentId})");
        prompt.AppendLine($"- 锚点: {unit.AnchorType} {unit.AnchorId}");
        prompt.AppendLine($"- 判定阶段: {unit.DiagnosticStage} / {unit.KnowledgeScope}");
        prompt.AppendLine($"- 主视角: {unit.PrimaryView}");
        prompt.AppendLine($"- 检索句: {unit.RetrievalSentence}");
        prompt.AppendLine($"- 事实包: {MechanicalDiagnosticService.RawJson(unit.FactBundle)}");
        // Only the image names go into the text. The images themselves are passed separately to
        // the client call.
        prompt.AppendLine($"- 证据图片: {string.Join("；", images.Select(image => image.Name))}");
        // Subgraphs are matched by component_id, ignoring case, so every subgraph of the same part
        // is included, not just the one at the unit's anchor. They are joined one per line as raw
        // JSON.
        var subgraphs = MechanicalDiagnosticService.ReadArray(graph, "local_subgraphs")
            .Where(subgraph => MechanicalDiagnosticService.ReadString(subgraph, "component_id").Equals(unit.ComponentId, StringComparison.OrdinalIgnoreCase))
            .Select(subgraph => subgraph.GetRawText());
        var subgraphText = string.Join("\n", subgraphs);
        if (!string.IsNullOrWhiteSpace(subgraphText))
        {
            prompt.AppendLine();
            prompt.AppendLine("## 同一零件的局部子图");
            // Keeps the first MaxSubgraphChars characters; for example, 4,500 characters of
            // subgraphs become 4,000.
            prompt.AppendLine(subgraphText.Length > MaxSubgraphChars ? subgraphText[..MaxSubgraphChars] : subgraphText);
        }

        prompt.AppendLine();
        prompt.AppendLine("## 候选禁忌规则");
        foreach (var candidate in unit.Candidates)
        {
            // A rule detail that is not an object, or that lacks verification_rule, yields a
            // default JsonElement, and that default is what the four reads below receive.
            var verification = candidate.RuleDetail.ValueKind == JsonValueKind.Object && candidate.RuleDetail.TryGetProperty("verification_rule", out var rule) ? rule : default;
            prompt.AppendLine($"### {candidate.RuleId} {candidate.Title}");
            prompt.AppendLine($"- 规则检索句: {candidate.RuleRetrievalSentence}");
            prompt.AppendLine($"- 需要的模型事实: {string.Join("；", MechanicalDiagnosticService.ReadStringArray(verification, "required_model_facts"))}");
            prompt.AppendLine($"- bad_if: {MechanicalDiagnosticService.ReadString(verification, "bad_if")}");
            prompt.AppendLine($"- good_if: {MechanicalDiagnosticService.ReadString(verification, "good_if")}");
            prompt.AppendLine($"- unknown_if: {string.Join("；", MechanicalDiagnosticService.ReadStringArray(verification, "unknown_if"))}");
        }

        return prompt.ToString();
    }
}
