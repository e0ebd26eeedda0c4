/*
 * Runs a mechanical design diagnosis end to end and supplies the path, process and progress
 * helpers it relies on. A semantic bridge is built first; its output folder then becomes the
 * shared workspace where each later step reads the previous step's files and writes its own. The
 * semantic graph is normalized and checked, rule candidates are retrieved per local unit, and AI
 * judgement runs in two stages, functional groups before parts, before one result with a report
 * and artifact list is assembled. An optional job object is updated throughout, by direct writes
 * and by progress callbacks. Other helpers keep image and output paths under the runtime
 * directory, run a dotnet tool project as a child process, and poll the progress files that tool
 * writes.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

internal sealed partial class MechanicalDiagnosticService
{
    /// <summary>
    /// Entry point for a full run. The bridge is built first, and the graph diagnosis can only
    /// follow it, because it reads files from the bridge's output folder. Passing no job is
    /// allowed; every job update below is then skipped.
    /// </summary>
    public async Task<MechanicalAiDiagnosisResult> RunAiDiagnosisAsync(
        MechanicalAiDiagnosisRequest request,
        MechanicalDiagnosisJobStatus? job = null)
    {
        // The first phase is reported before any work starts, so a poller sees the run begin even
        // if building the bridge takes a long time.
        UpdateJob(job, null, "extract_brep", "正在连接 SolidWorks，准备提取装配体 B-rep。");
        // NoAi is forced to false whatever the caller asked for, because the next stage needs
        // mechanical_semantic_graph.json, and its missing-file error points to the AI step.
        var bridgeRequest = new MechanicalBridgeRequest
        {
            ModelPath = request.ModelPath,
            OutputDir = request.OutputDir,
            NoAi = false,
            Deep = request.Deep,
            MaxIterations = request.MaxIterations,
            Model = request.Model,
            ProductDescription = request.ProductDescription,
            PartFunctionProfile = request.PartFunctionProfile,
            PurchasedComponentHints = request.PurchasedComponentHints
        };

        var bridge = await BuildSemanticBridgeAsync(bridgeRequest, job);
        // The output folder and bridge result are stored on the job before judgement starts, so a
        // status reader can find the artifacts while the slower AI stages are still running.
        if (job is not null)
        {
            job.OutputDir = bridge.OutputDir;
            job.Bridge = bridge;
        }

        return await DiagnoseSemanticGraphAsync(request, bridge, job);
    }

    /// <summary>
    /// The steps of /diagnose from the semantic graph on, over the bridge's output folder.
    /// </summary>
    private async Task<MechanicalAiDiagnosisResult> DiagnoseSemanticGraphAsync(
        MechanicalAiDiagnosisRequest request,
        MechanicalDiagnosticRunResult bridge,
        MechanicalDiagnosisJobStatus? job)
    {
        // The graph must sit directly in the bridge output folder under this fixed name; if it is
        // absent, the run stops here with a hint about the key, the model and the interpretation
        // file.
        var graphPath = Path.Combine(bridge.OutputDir, "mechanical_semantic_graph.json");
        if (!File.Exists(graphPath))
        {
            throw new InvalidOperationException(
                "AI did not produce mechanical_semantic_graph.json. Check OPENAI_API_KEY, model, and ai_interpretation.md.");
        }

        UpdateJob(job, null, "validate_semantic_graph", "正在校验局部子图集合和检索单元。");
        // The using declaration keeps graphDoc alive until the method returns, which matters if
        // graphRoot refers into it, since graphRoot.GetRawText is called again when judgement
        // starts. The normalized graph is written back over the original file, without a BOM, so
        // later steps and artifacts see the same JSON.
        using var graphDoc = JsonDocument.Parse(File.ReadAllText(graphPath));
        var graphRoot = NormalizeSemanticGraphForRetrieval(graphDoc.RootElement, bridge.OutputDir);
        File.WriteAllText(graphPath, graphRoot.GetRawText(), new UTF8Encoding(false));

        // A single validation issue aborts the whole run; all issues are joined with "; " in the
        // exception text so they can be fixed together.
        var validationIssues = ValidateSemanticGraphForRetrieval(graphRoot);
        if (validationIssues.Count > 0)
        {
            throw new InvalidOperationException(
                "AI local subgraph collection does not satisfy the mechanical diagnostic retrieval contract. Required: local_semantic_units with primary_view, retrieval_sentence, retrieval_chain, and fact_bundle. Issues: " +
                string.Join("; ", validationIssues));
        }

        UpdateJob(job, null, "retrieval", "正在用局部语义单元、弱结构信号和侦查卡线索回查已精修禁忌规则库。");
        // Candidates are limited per unit by MaxRulesPerUnit. The full retrieval is saved as JSON
        // before the other retrieval artifacts are written.
        var retrieval = RetrieveKnowledgeCandidates(graphRoot, request.MaxRulesPerUnit);
        var retrievalPath = Path.Combine(bridge.OutputDir, "knowledge_retrieval_candidates.json");
        File.WriteAllText(retrievalPath, JsonSerializer.Serialize(retrieval, MechanicalJsonOptions.Default), new UTF8Encoding(false));
        WriteKnowledgeRetrievalArtifacts(bridge.OutputDir, retrieval);
        // Evidence images are collected once from the output folder, then grouped per unit and
        // capped at OpenAi.MaxImages. The retrieved issues for every unit are built up front so
        // progress updates can filter them without rebuilding.
        var allEvidenceImages = CollectEvidenceImages(bridge.OutputDir);
        var evidenceImagesByUnit = BuildEvidenceImagesByUnit(retrieval, allEvidenceImages, OpenAi.MaxImages);
        var allRetrievedIssues = BuildRetrievedIssues(retrieval, evidenceImagesByUnit);
        WriteRuleJudgementInputs(bridge.OutputDir, retrieval, evidenceImagesByUnit);

        // Job counters are reset before judgement. The candidate count takes RuleId, or Code when
        // RuleId is empty, and counts distinct values case-insensitively across all units: unit A
        // with R1 and r1 plus unit B with R1 counts as 1. BuildDiagnosisResult uses the same
        // formula.
        if (job is not null)
        {
            job.TotalUnits = retrieval.Units.Count;
            job.ProcessedUnits = 0;
            job.RetrievedIssues = [];
            job.RetrievedCandidateCount = retrieval.Units
                .SelectMany(unit => unit.Candidates)
                .Select(candidate => FirstNonEmpty(candidate.RuleId, candidate.Code))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            job.UpdatedAt = DateTimeOffset.Now;
        }

        // RequireApiKey is evaluated here, so a missing key fails before any judgement call. Both
        // progress callbacks are built only when a job exists; otherwise null is passed.
        var finalJudgement = await RunStagedFinalJudgementAsync(
            OpenAi.ResolveModel(request.Model),
            OpenAi.RequireApiKey(),
            OpenAi.BaseUrl,
            OpenAi.ApiMode,
            OpenAi.Proxy,
            graphRoot.GetRawText(),
            retrieval,
            bridge.OutputDir,
            evidenceImagesByUnit,
            OpenAi.MaxImages,
            job is null
                ? null
                : (unit, completed, total) =>
                {
                    // The count received here is already shifted by the stage offset, so it runs
                    // over all units rather than restarting at the part stage.
                    job.CurrentUnit = MechanicalDiagnosisUnitProgress.From(unit);
                    job.ProcessedUnits = completed;
                    job.TotalUnits = total;
                    UpdateJob(job, null, "ai_final_judgement", "AI 正在分析：" + job.CurrentUnit.DisplayName);
                },
            job is null
                ? null
                : (unit, completed, total) =>
                {
                    // Treats the first `completed` units in stage order as finished: the
                    // functional-group stage runs before the part stage and each stage reports
                    // counts offset by the units already done.
                    job.ProcessedUnits = completed;
                    job.TotalUnits = total;
                    // For example, with group units G1 and G2 and parts P1 to P3, completed = 3
                    // marks G1, G2 and P1 as done. OrderBy is stable, so within each stage the
                    // original retrieval order is kept.
                    var completedUnitKeys = retrieval.Units
                        .OrderBy(item => IsFunctionalGroupJudgementUnit(item) ? 0 : 1)
                        .Take(completed)
                        .Select(item => item.UnitKey)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // A new list replaces RetrievedIssues on each callback, holding only issues
                    // whose unit key is among the completed units.
                    job.RetrievedIssues = allRetrievedIssues
                        .Where(issue => completedUnitKeys.Contains(issue.UnitKey))
                        .ToList();
                    UpdateJob(job, null, "ai_final_judgement", $"已完成 {completed}/{total} 个局部单元的 AI 判定。");
                });
        // The final result combines the bridge output, file paths, retrieval data, all retrieved
        // issues and the staged judgement.
        return BuildDiagnosisResult(bridge, graphPath, retrievalPath, retrieval, allRetrievedIssues, finalJudgement);
    }

    /// <summary>
    /// The report text is read from the final report file when it exists, and falls back to the
    /// judgement message otherwise. Ok is true only when Status is exactly "ok", compared
    /// case-sensitively. Artifacts are the bridge's own plus a fixed list of expected files,
    /// filtered by Exists, so files a run did not produce are dropped. FinalIssues are parsed from
    /// the report markdown together with the retrieved issues.
    /// </summary>
    private static MechanicalAiDiagnosisResult BuildDiagnosisResult(
        MechanicalDiagnosticRunResult bridge,
        string graphPath,
        string retrievalPath,
        MechanicalKnowledgeRetrievalResult retrieval,
        List<MechanicalRetrievedIssue> allRetrievedIssues,
        MechanicalFinalJudgeResult finalJudgement)
    {
        var finalReportMarkdown = File.Exists(finalJudgement.FinalReportPath)
            ? File.ReadAllText(finalJudgement.FinalReportPath)
            : finalJudgement.Message;

        return new MechanicalAiDiagnosisResult
        {
            Ok = finalJudgement.Status == "ok",
            ModelPath = bridge.ModelPath,
            OutputDir = bridge.OutputDir,
            Bridge = bridge,
            SemanticGraphPath = graphPath,
            RetrievalPath = retrievalPath,
            FinalReportPath = finalJudgement.FinalReportPath,
            FinalResponsePath = finalJudgement.RawResponsePath,
            FinalStatus = finalJudgement.Status,
            FinalMessage = finalJudgement.Message,
            FinalReportMarkdown = finalReportMarkdown,
            RetrievedCandidateCount = retrieval.Units.SelectMany(unit => unit.Candidates).Select(candidate => FirstNonEmpty(candidate.RuleId, candidate.Code)).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            RetrievedIssues = allRetrievedIssues,
            FinalIssues = BuildFinalIssues(finalReportMarkdown, allRetrievedIssues),
            Artifacts = bridge.Artifacts
                .Concat(new[]
                {
                    MechanicalArtifact.From(bridge.OutputDir, "knowledge_retrieval_candidates.json"),
                    MechanicalArtifact.From(bridge.OutputDir, "knowledge_retrieval_reranked_candidates.json"),
                    MechanicalArtifact.From(bridge.OutputDir, "knowledge_retrieval_selected_for_judgement.json"),
                    MechanicalArtifact.From(bridge.OutputDir, "knowledge_retrieval_functional_group_candidates.json"),
                    MechanicalArtifact.From(bridge.OutputDir, "knowledge_retrieval_group_internal_part_candidates.json"),
                    MechanicalArtifact.From(bridge.OutputDir, "rule_judgement_inputs.json"),
                    MechanicalArtifact.From(bridge.OutputDir, "final_ai_diagnostic_report.md"),
                    MechanicalArtifact.From(bridge.OutputDir, "final_ai_diagnostic_response.json"),
                    MechanicalArtifact.From(bridge.OutputDir, "final_judgement_functional_group/final_ai_diagnostic_report.md"),
                    MechanicalArtifact.From(bridge.OutputDir, "final_judgement_functional_group/final_ai_diagnostic_response.json"),
                    MechanicalArtifact.From(bridge.OutputDir, "final_judgement_group_internal_parts/final_ai_diagnostic_report.md"),
                    MechanicalArtifact.From(bridge.OutputDir, "final_judgement_group_internal_parts/final_ai_diagnostic_response.json")
                })
                .Where(artifact => artifact.Exists)
                .ToList()
        };
    }

    /// <summary>
    /// Splits units into a functional-group stage and a part stage and runs them in sequence, each
    /// into its own subfolder with a retrieval copy limited to its scope. A failing first stage
    /// does not stop the second; either failure sets the overall status to "error" and adds a
    /// message prefixed with the stage name. It then writes a combined report and a JSON summary at
    /// the output root, which BuildDiagnosisResult later reads.
    /// </summary>
    private async Task<MechanicalFinalJudgeResult> RunStagedFinalJudgementAsync(
        string model,
        string apiKey,
        string baseUrl,
        string apiMode,
        string proxy,
        string semanticGraphJson,
        MechanicalKnowledgeRetrievalResult retrieval,
        string outputDir,
        IReadOnlyDictionary<string, List<MechanicalEvidenceImage>> evidenceImagesByUnit,
        int maxImages,
        Action<MechanicalRetrievedUnit, int, int>? onUnitStarted = null,
        Action<MechanicalRetrievedUnit, int, int>? onUnitCompleted = null)
    {
        // The root folder is created first because the combined report and summary are written
        // into it directly.
        Directory.CreateDirectory(outputDir);
        var functionalGroupUnits = retrieval.Units.Where(IsFunctionalGroupJudgementUnit).ToList();
        var partUnits = retrieval.Units.Where(unit => !IsFunctionalGroupJudgementUnit(unit)).ToList();
        // Both stages report progress against this full count. With 4 units, 1 of them a group
        // unit, stage one uses offset 0 and stage two offset 1, both out of 4.
        var totalUnits = retrieval.Units.Count;

        var status = "ok";
        var messages = new List<string>();
        var stageSummaries = new List<object>();

        // Group units are judged only against assembly knowledge, starting at progress offset 0.
        var functionalGroupResult = await RunOneFinalJudgementStageAsync(
            model,
            apiKey,
            baseUrl,
            apiMode,
            proxy,
            semanticGraphJson,
            CloneRetrievalWithUnits(retrieval, functionalGroupUnits, "assembly_knowledge"),
            Path.Combine(outputDir, "final_judgement_functional_group"),
            evidenceImagesByUnit,
            maxImages,
            0,
            totalUnits,
            onUnitStarted,
            onUnitCompleted);
        // Each stage summary records scope, unit count, status and file paths for the summary JSON
        // written at the end.
        stageSummaries.Add(new
        {
            stage = "functional_group_check",
            knowledge_scope = "assembly_knowledge",
            unit_count = functionalGroupUnits.Count,
            status = functionalGroupResult.Status,
            final_report_path = functionalGroupResult.FinalReportPath,
            final_response_path = functionalGroupResult.RawResponsePath
        });
        // Any status other than the exact string "ok" counts as a failure of this stage.
        if (functionalGroupResult.Status != "ok")
        {
            status = "error";
            messages.Add("functional_group_check: " + functionalGroupResult.Message);
        }

        // The offset is the number of group units, so part-stage progress continues where the
        // group stage left off instead of restarting at 1.
        var partResult = await RunOneFinalJudgementStageAsync(
            model,
            apiKey,
            baseUrl,
            apiMode,
            proxy,
            semanticGraphJson,
            CloneRetrievalWithUnits(retrieval, partUnits, "part_knowledge"),
            Path.Combine(outputDir, "final_judgement_group_internal_parts"),
            evidenceImagesByUnit,
            maxImages,
            functionalGroupUnits.Count,
            totalUnits,
            onUnitStarted,
            onUnitCompleted);
        stageSummaries.Add(new
        {
            stage = "group_internal_part_check",
            knowledge_scope = "part_knowledge",
            unit_count = partUnits.Count,
            status = partResult.Status,
            final_report_path = partResult.FinalReportPath,
            final_response_path = partResult.RawResponsePath
        });
        if (partResult.Status != "ok")
        {
            status = "error";
            messages.Add("group_internal_part_check: " + partResult.Message);
        }

        // These root-level files are overwritten on each run, and their paths become the result's
        // FinalReportPath and FinalResponsePath.
        var finalReportPath = Path.Combine(outputDir, "final_ai_diagnostic_report.md");
        var finalResponsePath = Path.Combine(outputDir, "final_ai_diagnostic_response.json");
        File.WriteAllText(finalReportPath, BuildStagedFinalReport(functionalGroupResult, partResult), new UTF8Encoding(false));
        // The summary lists the stage order explicitly, next to the per-stage entries, under a
        // fixed schema name.
        File.WriteAllText(finalResponsePath, JsonSerializer.Serialize(new
        {
            schema = "mechanical_staged_final_judgement_v1",
            status,
            stage_order = new[] { "functional_group_check", "group_internal_part_check" },
            stages = stageSummaries
        }, MechanicalJsonOptions.Default), new UTF8Encoding(false));

        // When both stages succeed, a fixed success message is returned; otherwise the stage
        // messages are joined with "; ".
        return new MechanicalFinalJudgeResult
        {
            Status = status,
            Message = messages.Count == 0 ? "AI final diagnostic report generated in staged order." : string.Join("; ", messages),
            FinalReportPath = finalReportPath,
            RawResponsePath = finalResponsePath
        };
    }

    /// <summary>
    /// Wraps the per-unit judge call and turns its stage-local counts into run-wide ones: it adds
    /// the offset and replaces the stage's own total, which is ignored, with totalUnits. With
    /// offset 2 and total 5, a stage report of 1 reaches the callback as 3 of 5.
    /// </summary>
    private async Task<MechanicalFinalJudgeResult> RunOneFinalJudgementStageAsync(
        string model,
        string apiKey,
        string baseUrl,
        string apiMode,
        string proxy,
        string semanticGraphJson,
        MechanicalKnowledgeRetrievalResult retrieval,
        string stageOutputDir,
        IReadOnlyDictionary<string, List<MechanicalEvidenceImage>> evidenceImagesByUnit,
        int maxImages,
        int offset,
        int totalUnits,
        Action<MechanicalRetrievedUnit, int, int>? onUnitStarted,
        Action<MechanicalRetrievedUnit, int, int>? onUnitCompleted)
    {
        var result = await MechanicalFinalJudge.CallPerUnitAsync(
            model,
            apiKey,
            baseUrl,
            apiMode,
            proxy,
            semanticGraphJson,
            retrieval,
            stageOutputDir,
            evidenceImagesByUnit,
            maxImages,
            onUnitStarted is null ? null : (unit, started, _) => onUnitStarted(unit, offset + started, totalUnits),
            onUnitCompleted is null ? null : (unit, completed, _) => onUnitCompleted(unit, offset + completed, totalUnits));
        return result;
    }

    /// <summary>
    /// The copy shares Schema, IndexPath and StorePath with the source and takes the given scope.
    /// Units is a new list, but it holds the same unit objects, so changes to a unit are visible
    /// through both.
    /// </summary>
    private static MechanicalKnowledgeRetrievalResult CloneRetrievalWithUnits(
        MechanicalKnowledgeRetrievalResult source,
        IReadOnlyList<MechanicalRetrievedUnit> units,
        string knowledgeScope)
    {
        return new MechanicalKnowledgeRetrievalResult
        {
            Schema = source.Schema,
            KnowledgeScope = knowledgeScope,
            IndexPath = source.IndexPath,
            StorePath = source.StorePath,
            Units = units.ToList()
        };
    }

    /// <summary>
    /// A unit belongs to the group stage when any one of three markers matches, all compared
    /// case-insensitively: the diagnostic stage, the knowledge scope, or an anchor type of
    /// functional_group or interface. Every other unit goes to the part stage, so each unit is
    /// judged exactly once.
    /// </summary>
    private static bool IsFunctionalGroupJudgementUnit(MechanicalRetrievedUnit unit)
    {
        return unit.DiagnosticStage.Equals("functional_group_check", StringComparison.OrdinalIgnoreCase)
            || unit.KnowledgeScope.Equals("assembly_knowledge", StringComparison.OrdinalIgnoreCase)
            || unit.AnchorType.ToLowerInvariant() is "functional_group" or "interface";
    }

    /// <summary>
    /// Builds one document under a single top heading, with one section per stage, group stage
    /// first. Trailing whitespace is trimmed and exactly one newline is appended.
    /// </summary>
    private static string BuildStagedFinalReport(MechanicalFinalJudgeResult functionalGroupResult, MechanicalFinalJudgeResult partResult)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# 机械设计查错结果");
        builder.AppendLine();
        builder.AppendLine("## 功能组设计判定");
        builder.AppendLine();
        builder.AppendLine(ReadStageReportBody(functionalGroupResult));
        builder.AppendLine();
        builder.AppendLine("## 功能组内零件判定");
        builder.AppendLine();
        builder.AppendLine(ReadStageReportBody(partResult));
        return builder.ToString().TrimEnd() + Environment.NewLine;
    }

    /// <summary>
    /// Falls back to the stage message when the report file is missing, or when nothing is left
    /// after stripping the stage's own top heading. Stripping that heading stops it appearing again
    /// inside the combined report; the anchor ensures only a leading heading is removed.
    /// </summary>
    private static string ReadStageReportBody(MechanicalFinalJudgeResult result)
    {
        if (!File.Exists(result.FinalReportPath))
        {
            return result.Message;
        }
        var raw = File.ReadAllText(result.FinalReportPath).Trim();
        raw = Regex.Replace(raw, @"^#\s*机械设计查错结果\s*", "", RegexOptions.IgnoreCase).Trim();
        return string.IsNullOrWhiteSpace(raw) ? result.Message : raw;
    }

    /// <summary>
    /// Instance form of the resolver, bound to this service's runtime paths.
    /// </summary>
    public MechanicalEvidenceImageFile ResolveEvidenceImage(string encodedPath) => ResolveEvidenceImage(encodedPath, _paths);

    /// <summary>
    /// An image under the runtime directory, named by the Base64 of its UTF-8 path; the drawing
    /// part serves its evidence images the same way.
    /// </summary>
    internal static MechanicalEvidenceImageFile ResolveEvidenceImage(string encodedPath, AppPaths paths)
    {
        // Invalid Base64 makes Convert.FromBase64String throw a FormatException. GetFullPath
        // resolves ".." segments before the prefix check, so the check compares the real target.
        var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(encodedPath));
        var full = Path.GetFullPath(decoded);
        // The trailing separator keeps a sibling folder from passing: with runtime root C:\rt, the
        // path C:\rt2\a.png does not start with C:\rt\. The comparison ignores case.
        var runtimeRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(paths.RuntimeDir)) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(runtimeRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("image path is outside the runtime directory.");
        }
        if (!File.Exists(full))
        {
            throw new FileNotFoundException("image not found: " + full);
        }
        // The content type is chosen from the extension alone, ignoring case; any other extension
        // is served as application/octet-stream.
        var contentType = Path.GetExtension(full).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ => "application/octet-stream"
        };
        return new MechanicalEvidenceImageFile
        {
            FilePath = full,
            ContentType = contentType
        };
    }

    /// <summary>
    /// Surrounding whitespace and double quotes are removed before the path is resolved, so a
    /// pasted quoted path still works. Existence is checked before the extension, and only .sldasm
    /// or .sldprt is accepted, in any case.
    /// </summary>
    private string RequireModelPath(string? modelPath)
    {
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            throw new InvalidOperationException("model_path is required.");
        }
        var full = Path.GetFullPath(modelPath.Trim().Trim('"'));
        if (!File.Exists(full))
        {
            throw new FileNotFoundException("model file not found: " + full);
        }
        var extension = Path.GetExtension(full).ToLowerInvariant();
        if (extension != ".sldasm" && extension != ".sldprt")
        {
            throw new InvalidOperationException("unsupported model extension: " + extension);
        }
        return full;
    }

    /// <summary>
    /// With no requested folder, output goes to RuntimeDir/defaultRuntimeSubdir/&lt;sanitized model
    /// file name&gt;; a model at C:\m\Arm.SLDASM yields a last segment built from "Arm". Either way
    /// the folder is created before it is returned.
    /// </summary>
    private string PrepareOutputDir(string? requested, string defaultRuntimeSubdir, string modelPath)
    {
        var output = string.IsNullOrWhiteSpace(requested)
            ? Path.Combine(_paths.RuntimeDir, defaultRuntimeSubdir, SanitizeFileName(Path.GetFileNameWithoutExtension(modelPath)))
            : ResolveRequestedOutputDir(requested);
        Directory.CreateDirectory(output);
        return output;
    }

    /// <summary>
    /// A relative request is resolved against the runtime directory: "jobs/a" becomes
    /// RuntimeDir/jobs/a. The runtime directory itself is allowed, and so is anything below it;
    /// "..\other" resolves outside and is rejected.
    /// </summary>
    private string ResolveRequestedOutputDir(string requested)
    {
        var runtimeDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_paths.RuntimeDir));
        var full = Path.GetFullPath(requested.Trim().Trim('"'), runtimeDir);
        var runtimeRoot = runtimeDir + Path.DirectorySeparatorChar;
        if (!Path.TrimEndingDirectorySeparator(full).Equals(runtimeDir, StringComparison.OrdinalIgnoreCase)
            && !full.StartsWith(runtimeRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("output_dir is outside the runtime directory.");
        }
        return full;
    }

    /// <summary>
    /// Runs `dotnet run --project &lt;path&gt; -c Release -- &lt;args&gt;` from Agent4Root and
    /// passes OpenAI settings to the child through environment variables. Both output streams are
    /// captured. The optional monitor runs alongside the child and is cancelled once the child
    /// exits. A non-zero exit code throws with both outputs included.
    /// </summary>
    private async Task<MechanicalCommandResult> RunDotnetProjectAsync(
        string projectPath,
        IReadOnlyList<string> args,
        Func<CancellationToken, Task>? monitor = null)
    {
        if (!File.Exists(projectPath))
        {
            throw new FileNotFoundException("tool project not found: " + projectPath);
        }
        // Callers are expected to put an output folder third in args; it is created here only when
        // it is a fully qualified path.
        var outputDir = args.Count >= 3 ? args[2] : string.Empty;
        if (!string.IsNullOrWhiteSpace(outputDir) && Path.IsPathFullyQualified(outputDir))
        {
            Directory.CreateDirectory(outputDir);
        }
        var startInfo = new ProcessStartInfo
        {
            FileName = "dotnet",
            WorkingDirectory = _paths.Agent4Root,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        startInfo.ArgumentList.Add("run");
        startInfo.ArgumentList.Add("--project");
        startInfo.ArgumentList.Add(projectPath);
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add("Release");
        // "--" separates dotnet's own options from the arguments passed to the tool.
        startInfo.ArgumentList.Add("--");
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        // The API key variable is set only when a key exists. The proxy, when present, is copied
        // into HTTPS_PROXY, HTTP_PROXY and ALL_PROXY.
        var openAi = OpenAi;
        if (openAi.HasApiKey)
        {
            startInfo.Environment["OPENAI_API_KEY"] = openAi.ApiKey;
        }
        startInfo.Environment["OPENAI_MODEL"] = openAi.ResolveModel(null);
        startInfo.Environment["OPENAI_TEXT_MODEL"] = openAi.ResolveTextModel(null);
        startInfo.Environment["OPENAI_BASE_URL"] = openAi.BaseUrl;
        startInfo.Environment["OPENAI_API_MODE"] = openAi.ApiMode;
        startInfo.Environment["OPENAI_MAX_IMAGES"] = openAi.MaxImages.ToString();
        if (!string.IsNullOrWhiteSpace(openAi.Proxy))
        {
            startInfo.Environment["HTTPS_PROXY"] = openAi.Proxy;
            startInfo.Environment["HTTP_PROXY"] = openAi.Proxy;
            startInfo.Environment["ALL_PROXY"] = openAi.Proxy;
        }

        var startedAt = DateTimeOffset.Now;
        // A null from Process.Start becomes an exception that names the project.
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start tool: " + projectPath);
        using var monitorCancellation = new CancellationTokenSource();
        var monitorTask = monitor?.Invoke(monitorCancellation.Token);
        // Both streams start reading before the wait, so the child cannot block on a full output
        // pipe while this method waits for it to exit.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        // The monitor's cancellation is swallowed, but any other exception it throws propagates
        // from here.
        monitorCancellation.Cancel();
        if (monitorTask is not null)
        {
            try { await monitorTask; } catch (OperationCanceledException) { }
        }
        var completedAt = DateTimeOffset.Now;

        var result = new MechanicalCommandResult
        {
            ProjectPath = projectPath,
            Arguments = args.ToList(),
            ExitCode = process.ExitCode,
            StandardOutput = await stdoutTask,
            StandardError = await stderrTask,
            StartedAt = startedAt,
            CompletedAt = completedAt
        };
        // On failure the message carries the project name, the exit code, stdout and stderr.
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"{Path.GetFileNameWithoutExtension(projectPath)} failed. exit={result.ExitCode}\n{result.StandardOutput}\n{result.StandardError}");
        }
        return result;
    }

    /// <summary>
    /// Polls every 700 ms until cancelled. Checks run in priority order: the finished graph,
    /// per-component subgraph progress, the prompt file, then extraction status. Each file only
    /// counts if FreshFileExists accepts it relative to the monitor's start time, and the first
    /// match decides the job message for that tick.
    /// </summary>
    private async Task MonitorSemanticBridgeProgressAsync(
        string outputDir,
        MechanicalDiagnosisJobStatus job,
        CancellationToken token)
    {
        var startedAt = DateTimeOffset.Now;
        var statusPath = Path.Combine(outputDir, "extractions", "primary_y", "run_status.json");
        var promptPath = Path.Combine(outputDir, "prompt.md");
        var localSubgraphProgressPath = Path.Combine(outputDir, "local_subgraph_progress.json");
        var semanticGraphPath = Path.Combine(outputDir, "mechanical_semantic_graph.json");

        while (!token.IsCancellationRequested)
        {
            // Files may be half-written while they are read, so a parse error just skips this
            // tick.
            try
            {
                if (FreshFileExists(semanticGraphPath, startedAt))
                {
                    UpdateJob(job, null, "semantic_bridge", "局部子图集合已生成，正在进入检索单元校验。");
                }
                else if (TryReadLocalSubgraphProgress(localSubgraphProgressPath, startedAt, out var componentProgress))
                {
                    job.CurrentSubgraphComponent = componentProgress;
                    job.TotalSubgraphComponents = componentProgress.TotalComponents;
                    job.ProcessedSubgraphComponents = componentProgress.ProcessedComponents;
                    UpdateJob(job, null, "semantic_bridge", $"正在结合功能画像和侦查卡生成零件局部子图：{componentProgress.DisplayName}（{componentProgress.CurrentIndex}/{componentProgress.TotalComponents}）");
                }
                else if (FreshFileExists(promptPath, startedAt) && !FreshFileExists(semanticGraphPath, startedAt))
                {
                    UpdateJob(job, null, "semantic_bridge", "正在生成全局结构摘要、功能上下文和侦查卡，并按零件生成局部子图。");
                }
                else if (TryReadExtractionStatus(statusPath, startedAt, out var stage, out var stageMessage))
                {
                    var mapped = MapExtractionStageToDiagnosticPhase(stage);
                    var suffix = FormatProgressDetail(stage, stageMessage);
                    UpdateJob(job, null, mapped.Phase, string.IsNullOrWhiteSpace(suffix) ? mapped.Detail : mapped.Detail + " " + suffix);
                }
            }
            catch
            {
                // Progress monitoring must never interrupt the diagnostic pipeline.
            }

            // When the token is cancelled, Task.Delay throws OperationCanceledException, which
            // ends the loop; RunDotnetProjectAsync ignores that exception.
            await Task.Delay(700, token);
        }
    }

    /// <summary>
    /// Accepts both PascalCase and snake_case keys. For a failed stage, the message is the first
    /// line of the error text. For other stages, it is the message of the last entry in Stages. It
    /// returns true whenever a stage name was found.
    /// </summary>
    private static bool TryReadExtractionStatus(
        string statusPath,
        DateTimeOffset startedAt,
        out string stage,
        out string message)
    {
        stage = "";
        message = "";
        if (!FreshFileExists(statusPath, startedAt))
        {
            return false;
        }

        using var document = JsonDocument.Parse(File.ReadAllText(statusPath));
        var root = document.RootElement;
        stage = ReadString(root, "CurrentStage");
        if (string.IsNullOrWhiteSpace(stage))
        {
            stage = ReadString(root, "current_stage");
        }
        if (stage.Equals("failed", StringComparison.OrdinalIgnoreCase))
        {
            message = FirstNonEmpty(ReadString(root, "Error"), ReadString(root, "error"));
            if (!string.IsNullOrWhiteSpace(message))
            {
                // Only the first non-empty line is kept: "Timeout\r\nat X" becomes "Timeout".
                message = message.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? message;
            }
            return true;
        }
        if (root.TryGetProperty("Stages", out var stages) && stages.ValueKind == JsonValueKind.Array)
        {
            var latest = stages.EnumerateArray().LastOrDefault();
            message = ReadString(latest, "Message");
            if (string.IsNullOrWhiteSpace(message))
            {
                message = ReadString(latest, "message");
            }
        }
        return !string.IsNullOrWhiteSpace(stage);
    }

    /// <summary>
    /// Always hands back a new progress object, even when it returns false. The display name falls
    /// back from display_name to instance_name to component_id. It returns true only when the
    /// current component can be identified.
    /// </summary>
    private static bool TryReadLocalSubgraphProgress(
        string progressPath,
        DateTimeOffset startedAt,
        out MechanicalSubgraphComponentProgress progress)
    {
        progress = new MechanicalSubgraphComponentProgress();
        if (!FreshFileExists(progressPath, startedAt))
        {
            return false;
        }

        using var document = JsonDocument.Parse(File.ReadAllText(progressPath));
        var root = document.RootElement;
        progress.TotalComponents = ReadInt(root, "total_components");
        progress.ProcessedComponents = ReadInt(root, "processed_components");
        progress.CurrentIndex = ReadInt(root, "current_index");
        progress.Iteration = ReadInt(root, "iteration");
        progress.Status = ReadString(root, "status");
        progress.Message = ReadString(root, "message");
        if (root.TryGetProperty("current_component", out var current) && current.ValueKind == JsonValueKind.Object)
        {
            progress.ComponentId = ReadString(current, "component_id");
            progress.InstanceName = ReadString(current, "instance_name");
            progress.DisplayName = FirstNonEmpty(
                ReadString(current, "display_name"),
                progress.InstanceName,
                progress.ComponentId);
            progress.EvidencePath = ReadString(current, "evidence_path");
            progress.FeatureCount = ReadInt(current, "feature_count");
            progress.FaceCount = ReadInt(current, "face_count");
            progress.ContactCount = ReadInt(current, "contact_count");
            progress.MateCount = ReadInt(current, "mate_count");
            progress.ImageCount = ReadInt(current, "image_count");
            progress.AdjacentComponentIds = ReadStringArray(current, "adjacent_component_ids");
        }
        return !string.IsNullOrWhiteSpace(progress.ComponentId) || !string.IsNullOrWhiteSpace(progress.DisplayName);
    }
}
