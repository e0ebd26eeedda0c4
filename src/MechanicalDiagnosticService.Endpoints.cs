/*
 * Runs the mechanical diagnosis operations. Two of them launch a dotnet project on a model and its
 * output folder, then wrap the command outcome with an expected artifact list. One queues a
 * background AI diagnosis job and keeps it in an in-memory table so callers can poll it. The rest
 * reuse the folder of an earlier run, and each of those starts from ReadExistingBridge, which
 * resolves that folder and rebuilds a bridge result from it. Job status objects are shared: the
 * background task changes their fields in place while pollers read them.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;

internal sealed partial class MechanicalDiagnosticService
{
    /// <summary>
    /// Files the evidence step is expected to leave in its output folder. BridgeArtifacts extends
    /// this list, so editing it also changes the bridge result's artifact list.
    /// </summary>
    private static readonly string[] EvidenceArtifacts =
    {
        "section_brep_report.json",
        "evidence_image_manifest.json",
        "extractions/primary_y/run_status.json"
    };

    /// <summary>
    /// Static initializers run in textual order, so EvidenceArtifacts must stay declared above this
    /// one; otherwise Concat would receive null. The evidence entries come first, followed by the
    /// bridge's own outputs.
    /// </summary>
    private static readonly string[] BridgeArtifacts = EvidenceArtifacts.Concat(new[]
    {
        "prompt.md",
        "local_subgraph_progress.json",
        "ai_interpretation.md",
        "component_function_introductions.json",
        "mechanical_semantic_graph.json"
    }).ToArray();

    private readonly AppPaths _paths;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Maps job ids to job objects. New jobs are inserted from the request thread while background
    /// tasks update the stored objects, and the concurrent dictionary lets status lookups run
    /// alongside those inserts.
    /// </summary>
    private readonly ConcurrentDictionary<string, MechanicalDiagnosisJobStatus> _jobs = new();

    public MechanicalDiagnosticService(AppPaths paths, IConfiguration configuration)
    {
        _paths = paths;
        _configuration = configuration;
    }

    /// <summary>
    /// FromConfiguration runs again on every access rather than once at construction.
    /// </summary>
    private MechanicalOpenAiSettings OpenAi => MechanicalOpenAiSettings.FromConfiguration(_configuration);

    public object GetUsage()
    {
        // A missing usage document gives exists=false and empty markdown instead of an error.
        var path = _paths.MechanicalDiagnosticUsageDoc;
        return new
        {
            usage_doc_path = path,
            exists = File.Exists(path),
            markdown = File.Exists(path) ? File.ReadAllText(path) : ""
        };
    }

    public async Task<MechanicalDiagnosticRunResult> ExtractEvidenceAsync(MechanicalEvidenceRequest request)
    {
        var modelPath = RequireModelPath(request.ModelPath);
        var outputDir = PrepareOutputDir(request.OutputDir, "mechanical-evidence", modelPath);
        // The extractor receives the model path first and the prepared folder after --output.
        var command = await RunDotnetProjectAsync(_paths.SectionBrepExtractorProject, new[] { modelPath, "--output", outputDir });
        return BuildRunResult("evidence", modelPath, outputDir, command, EvidenceArtifacts);
    }

    public async Task<MechanicalDiagnosticRunResult> BuildSemanticBridgeAsync(MechanicalBridgeRequest request, MechanicalDiagnosisJobStatus? job = null)
    {
        var modelPath = RequireModelPath(request.ModelPath);
        var outputDir = PrepareOutputDir(request.OutputDir, "mechanical-diagnostics", modelPath);
        var args = new List<string> { modelPath, "--output", outputDir };
        if (request.NoAi) args.Add("--no-ai");
        if (request.Deep) args.Add("--deep");
        // Zero or a negative value adds no flag. A value of 5 adds "--max-iterations" "5",
        // formatted with the invariant culture so the locale cannot change the digits.
        if (request.MaxIterations > 0) args.AddRange(new[] { "--max-iterations", request.MaxIterations.ToString(CultureInfo.InvariantCulture) });
        // Each optional text is passed as an option/value pair only when it is non-blank, and it
        // is trimmed. For example, Model "  x1  " adds "--model" "x1", while null or whitespace
        // adds nothing.
        foreach (var (option, value) in new[]
        {
            ("--model", request.Model),
            ("--product-description", request.ProductDescription),
            ("--part-function-profile", request.PartFunctionProfile),
            ("--purchased-component-hints", request.PurchasedComponentHints)
        })
        {
            if (!string.IsNullOrWhiteSpace(value)) args.AddRange(new[] { option, value.Trim() });
        }

        // OutputDir is set before the process starts so pollers can see which folder the running
        // job writes to.
        if (job is not null) job.OutputDir = outputDir;
        // With a job, a callback that takes a token monitors the output folder's progress during
        // the run. Without a job, no callback is passed.
        var command = await RunDotnetProjectAsync(
            _paths.BrepFaultProbeProject,
            args,
            job is null ? null : token => MonitorSemanticBridgeProgressAsync(outputDir, job, token));
        return BuildRunResult("semantic_bridge", modelPath, outputDir, command, BridgeArtifacts);
    }

    /// <summary>
    /// Returns the queued job at once. A background task runs the diagnosis and records the outcome
    /// on this same object.
    /// </summary>
    public MechanicalDiagnosisJobStatus StartAiDiagnosis(MechanicalAiDiagnosisRequest request)
    {
        var job = new MechanicalDiagnosisJobStatus
        {
            JobId = Guid.NewGuid().ToString("N"),
            Status = "queued",
            Phase = "queued",
            Message = "机械查错任务已排队。",
            UpdatedAt = DateTimeOffset.Now
        };
        // The job is stored before the task starts, so a status query made right after this method
        // returns already finds it.
        _jobs[job.JobId] = job;
        // The task is discarded, not awaited. Exceptions from the diagnosis are caught inside it
        // and stored on the job.
        _ = Task.Run(async () =>
        {
            UpdateJob(job, "running");
            try
            {
                var result = await RunAiDiagnosisAsync(request, job);
                job.Result = result;
                // A run whose result.Ok is false still ends as "completed", with FinalMessage in
                // the message. Only an exception marks the job "failed".
                UpdateJob(job, "completed", "completed", result.Ok ? "机械查错已完成。" : "机械查错已完成，但 AI 最终判定未成功：" + result.FinalMessage);
            }
            catch (Exception ex)
            {
                job.Error = ex.Message;
                UpdateJob(job, "failed", "failed", "机械查错失败：" + ex.Message);
            }
        });
        return job;
    }

    /// <summary>
    /// An unknown id gives null rather than throwing.
    /// </summary>
    public MechanicalDiagnosisJobStatus? GetAiDiagnosisStatus(string jobId) => _jobs.TryGetValue(jobId, out var job) ? job : null;

    /// <summary>
    /// Runs only the final diagnosis on an existing folder. The job argument is null, so no status
    /// is tracked.
    /// </summary>
    public Task<MechanicalAiDiagnosisResult> RunFinalDiagnosisFromExistingAsync(MechanicalExistingDiagnosisRequest request)
    {
        var bridge = ReadExistingBridge(request.OutputDir);
        return DiagnoseSemanticGraphAsync(
            new MechanicalAiDiagnosisRequest { OutputDir = bridge.OutputDir, Model = request.Model, MaxRulesPerUnit = request.MaxRulesPerUnit },
            bridge,
            null);
    }

    /// <summary>
    /// The result of a finished run, rebuilt from its files without calling the AI again.
    /// </summary>
    public MechanicalAiDiagnosisResult LoadExistingDiagnosisResult(MechanicalExistingDiagnosisRequest request)
    {
        var bridge = ReadExistingBridge(request.OutputDir);
        var retrievalPath = Path.Combine(bridge.OutputDir, "knowledge_retrieval_candidates.json");
        var responsePath = Path.Combine(bridge.OutputDir, "final_ai_diagnostic_response.json");
        // Both the retrieval candidates and the final response must exist. If either is missing,
        // the run is treated as unfinished.
        if (!File.Exists(retrievalPath) || !File.Exists(responsePath))
        {
            throw new FileNotFoundException("no finished diagnosis in: " + bridge.OutputDir);
        }

        // A JSON null deserializes to null, which is replaced by an empty retrieval result.
        var retrieval = JsonSerializer.Deserialize<MechanicalKnowledgeRetrievalResult>(File.ReadAllText(retrievalPath), MechanicalJsonOptions.Default)
            ?? new MechanicalKnowledgeRetrievalResult();
        using var response = JsonDocument.Parse(File.ReadAllText(responsePath));
        // Only the response's status field is read. The full response stays on disk and is
        // referenced through RawResponsePath.
        var status = ReadString(response.RootElement, "status");
        // Images are grouped per unit and capped by MaxImages from the current settings.
        var evidenceImagesByUnit = BuildEvidenceImagesByUnit(retrieval, CollectEvidenceImages(bridge.OutputDir), OpenAi.MaxImages);
        return BuildDiagnosisResult(
            bridge,
            Path.Combine(bridge.OutputDir, "mechanical_semantic_graph.json"),
            retrievalPath,
            retrieval,
            BuildRetrievedIssues(retrieval, evidenceImagesByUnit),
            new MechanicalFinalJudgeResult
            {
                Status = status,
                Message = $"已读取已有的最终判定结果（status={status}）。",
                FinalReportPath = Path.Combine(bridge.OutputDir, "final_ai_diagnostic_report.md"),
                RawResponsePath = responsePath
            });
    }

    /// <summary>
    /// Retrieval alone on the semantic graph of an earlier run, narrowed to the requested
    /// components; contract issues are reported in the preview, not thrown.
    /// </summary>
    public MechanicalRetrievalOnlyResult RunRetrievalFromExisting(MechanicalRetrievalOnlyRequest request)
    {
        var outputDir = ReadExistingBridge(request.OutputDir).OutputDir;
        var graphPath = Path.Combine(outputDir, "mechanical_semantic_graph.json");
        if (!File.Exists(graphPath))
        {
            throw new FileNotFoundException("mechanical_semantic_graph.json not found in: " + outputDir);
        }

        using var graphDoc = JsonDocument.Parse(File.ReadAllText(graphPath));
        // Blank ids are dropped and the rest are trimmed; for example [" a ", "", "b"] becomes
        // ["a", "b"]. An empty list is passed on as it is.
        var componentIds = request.ComponentIds.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).ToList();
        // The run's own graph is validated, as /diagnose does; the filtered graph, which keeps no
        // coverage audit, serves the retrieval and the preview only.
        var contractIssues = ValidateSemanticGraphForRetrieval(NormalizeSemanticGraphForRetrieval(graphDoc.RootElement, outputDir));
        var graph = NormalizeSemanticGraphForRetrieval(FilterSemanticGraphByComponents(graphDoc.RootElement, componentIds), outputDir);
        var retrieval = RetrieveKnowledgeCandidates(graph, request.MaxRulesPerUnit);
        WriteStagedKnowledgeRetrievalArtifacts(outputDir, retrieval);
        var report = BuildRetrievalOnlyReport(retrieval, contractIssues, componentIds);
        var reportPath = Path.Combine(outputDir, "knowledge_retrieval_preview.md");
        // UTF8Encoding(false) writes the preview without a byte-order mark.
        File.WriteAllText(reportPath, report, new UTF8Encoding(false));
        // Ok depends only on contract issues found in the unfiltered graph. The retrieval and the
        // report are returned even when Ok is false.
        return new MechanicalRetrievalOnlyResult
        {
            Ok = contractIssues.Count == 0,
            OutputDir = outputDir,
            ComponentIds = componentIds,
            ContractIssues = contractIssues,
            ReportPath = reportPath,
            ReportMarkdown = report,
            Retrieval = retrieval,
            Artifacts = new[] { "knowledge_retrieval_functional_group_candidates.json", "knowledge_retrieval_group_internal_part_candidates.json", "knowledge_retrieval_preview.md" }
                .Select(relative => MechanicalArtifact.From(outputDir, relative))
                .ToList()
        };
    }

    /// <summary>
    /// The bridge result of an earlier run's folder, which must lie under the runtime directory.
    /// </summary>
    private MechanicalDiagnosticRunResult ReadExistingBridge(string? requestedOutputDir)
    {
        // Blank input is rejected before any path resolution.
        if (string.IsNullOrWhiteSpace(requestedOutputDir))
        {
            throw new InvalidOperationException("output_dir is required.");
        }
        var outputDir = ResolveRequestedOutputDir(requestedOutputDir);
        if (!Directory.Exists(outputDir))
        {
            throw new DirectoryNotFoundException("output_dir not found: " + outputDir);
        }

        // The model path comes from the report's Path field. Without the report it stays empty,
        // and the result is still built.
        var reportPath = Path.Combine(outputDir, "section_brep_report.json");
        var modelPath = "";
        if (File.Exists(reportPath))
        {
            using var report = JsonDocument.Parse(File.ReadAllText(reportPath));
            modelPath = ReadString(report.RootElement, "Path");
        }
        // A new MechanicalCommandResult is passed because no process runs here.
        return BuildRunResult("semantic_bridge", modelPath, outputDir, new MechanicalCommandResult(), BridgeArtifacts);
    }
}
