using System.Text;
using System.Text.Json.Nodes;

internal sealed partial class DrawingAssemblyDiagnosticService
{
    /// <summary>
    /// The AI analysis of one student view: probe, supplemental facts, programmatic format issues,
    /// layered candidates, knowledge retrieval and final judgement. A failed AI answer makes the
    /// result not Ok; it does not throw.
    /// </summary>
    public async Task<DrawingAssemblyAnalysisResult> AnalyzeAsync(DrawingAssemblyAnalysisRequest request)
    {
        var outputDir = PrepareOutputDir(request.OutputDir);
        var input = ResolveInput(request, outputDir);
        WriteJson(Path.Combine(outputDir, "input", "view_input.json"), input);
        var images = BuildImagePair(input);
        var openAi = MechanicalOpenAiSettings.FromConfiguration(_configuration);
        var model = openAi.ResolveModel(request.AiModel);
        var apiKey = openAi.RequireApiKey();

        var probe = await RunProbeAsync(outputDir, model, openAi, apiKey, input, images);
        var facts = BuildSupplementalFacts(outputDir, input, probe);
        // Format issues are built from facts before the AI candidate step and do not depend on it.
        var formatIssues = await BuildFormatIssuesAsync(outputDir, input, facts);
        var candidates = await RunLayeredCandidateAsync(outputDir, model, openAi, apiKey, input, probe, facts, images);
        var retrieval = BuildKnowledgeRetrieval(outputDir, candidates, facts);
        var final = await RunFinalJudgementAsync(outputDir, model, openAi, apiKey, input, probe, facts, candidates, retrieval, images);

        // Only the final judgement decides Ok. Failures in the probe or candidate step do not
        // change it here.
        var ok = final.Status == "ok";
        var result = new DrawingAssemblyAnalysisResult
        {
            Ok = ok,
            Stage = ok ? "analysis_completed" : "ai_final_judgement_failed",
            Message = ok ? "Drawing assembly analysis completed." : final.Message,
            OutputDir = outputDir,
            ReportPath = final.ReportPath,
            ReportMarkdown = File.ReadAllText(final.ReportPath),
            FormatIssues = formatIssues,
            StudentDwgPath = input.StudentDwgPath,
            Artifacts = BuildArtifacts(outputDir)
        };
        // The result file is written before the latest pointer. ReadLatestResult throws when the
        // pointer names a run that has no analysis_result.json.
        WriteJson(Path.Combine(outputDir, "analysis_result.json"), result);
        WriteLatestPointer(outputDir);
        return result;
    }

    /// <summary>
    /// The programmatic format check of a part drawing: the drawing is extracted first unless an
    /// extraction folder is given. No AI is called.
    /// </summary>
    public async Task<DrawingAssemblyAnalysisResult> RunPartFormatAsync(DrawingPartFormatRunRequest request)
    {
        var outputDir = PrepareOutputDir(request.OutputDir, PartRuntimeSubdir);
        var extractionDir = ResolveOptionalDir(request.DwgExtractionDir);
        // The path is resolved here even when an extraction folder is given, so the result can
        // still carry the drawing path.
        var dwgPath = ResolveOptionalFile(request.DwgPath);
        if (string.IsNullOrWhiteSpace(extractionDir))
        {
            // The .dwg path becomes mandatory only when no extraction folder was supplied.
            dwgPath = RequireExistingFile(request.DwgPath, ".dwg", "DwgPath");
            extractionDir = Path.Combine(outputDir, "extraction");
            var command = await RunDotnetProjectAsync(
                DrawingToolProject("AutoCadDwgExtractor"),
                [
                    "--drawing-path", dwgPath,
                    "--output-dir", extractionDir,
                    "--visible", request.Visible.ToString().ToLowerInvariant(),
                    "--close-after-extract", "true",
                    "--max-entities", request.MaxEntities.ToString()
                ],
                "01_extract_part_dwg");
            WriteJson(Path.Combine(outputDir, "extraction-command.json"), command);
        }
        else if (!Directory.Exists(extractionDir))
        {
            throw new DirectoryNotFoundException("DwgExtractionDir not found: " + extractionDir);
        }

        var facts = new JsonObject { ["dwg_facts"] = BuildDwgFacts(extractionDir) };
        var input = new DrawingAssemblyViewInput
        {
            Schema = "agent4.drawing_part.view_input.v1",
            Scope = "part_drawing_only",
            ViewId = "part_drawing",
            StudentDwgPath = dwgPath,
            DwgExtractionDir = extractionDir,
            OutputDir = outputDir
        };
        var formatIssues = await BuildFormatIssuesAsync(outputDir, input, facts);
        var report = BuildDrawingPartFormatReport(facts);
        var reportPath = Path.Combine(outputDir, "final", "final_report.md");
        Directory.CreateDirectory(Path.GetDirectoryName(reportPath)!);
        File.WriteAllText(reportPath, report, new UTF8Encoding(false));

        var result = new DrawingAssemblyAnalysisResult
        {
            Ok = true,
            Stage = "part_format_completed",
            Message = $"Drawing part format check completed: {formatIssues.Count} format issues.",
            OutputDir = outputDir,
            ReportPath = reportPath,
            ReportMarkdown = report,
            FormatIssues = formatIssues,
            StudentDwgPath = dwgPath,
            Artifacts = BuildArtifacts(outputDir)
        };
        WriteJson(Path.Combine(outputDir, "analysis_result.json"), result);
        WriteLatestPointer(outputDir, PartRuntimeSubdir);
        return result;
    }

    /// <summary>
    /// The 3-D interfaces of an assembly with the tolerance and roughness annotations of its
    /// drawing bound to them, from earlier extraction output only.
    /// </summary>
    public object BuildInterfaceDrawingContext(DrawingToleranceContextRequest request)
    {
        var extractionDir = ResolveOptionalDir(request.DwgExtractionDir);
        var mechanicalContextDir = ResolveOptionalDir(request.MechanicalContextDir);
        var ownership = BuildDrawingOwnershipContext(ResolveOptionalDir(request.OwnershipContextDir));
        var assemblyFunction = BuildAssemblyFunctionContext(mechanicalContextDir);
        return new JsonObject
        {
            ["schema"] = "agent4.drawing_assembly.interface_drawing_context.v1",
            ["dwg_source_dir"] = extractionDir,
            ["mechanical_source_dir"] = mechanicalContextDir,
            ["tolerance_assessment_context"] = BuildToleranceAssessmentContext(extractionDir, mechanicalContextDir, ownership),
            ["roughness_assessment_context"] = BuildRoughnessAssessmentContext(extractionDir, assemblyFunction, ownership),
            ["assembly_function_context"] = assemblyFunction,
            ["drawing_ownership_context"] = ownership.Summary
        };
    }

    public object? ReadLatest() => ReadLatestResult("drawing-assembly-diagnostics");

    public object? ReadPartLatest() => ReadLatestResult(PartRuntimeSubdir);

    public MechanicalEvidenceImageFile ResolveEvidenceImage(string encodedPath) =>
        MechanicalDiagnosticService.ResolveEvidenceImage(encodedPath, _paths);

    /// <summary>
    /// This name must match in PrepareOutputDir, WriteLatestPointer and ReadPartLatest, or part
    /// runs will not be found.
    /// </summary>
    private const string PartRuntimeSubdir = "drawing-part-diagnostics";

    /// <summary>The analysis_result.json of the run the latest pointer names.</summary>
    private JsonNode ReadLatestResult(string runtimeSubdir)
    {
        // Each runtime subdir keeps its own latest.json, so part runs and assembly runs do not
        // overwrite each other's pointer.
        var pointer = Path.Combine(_paths.RuntimeDir, runtimeSubdir, "latest.json");
        if (!File.Exists(pointer))
        {
            // Having no run yet is a normal answer. A pointer whose result file is gone throws
            // instead.
            return new JsonObject { ["ok"] = false, ["found"] = false, ["message"] = "No diagnostic run has finished yet." };
        }

        var outputDir = JsonString(JsonNode.Parse(File.ReadAllText(pointer))?["output_dir"]);
        var resultPath = Path.Combine(outputDir, "analysis_result.json");
        if (!File.Exists(resultPath))
        {
            throw new FileNotFoundException("analysis_result.json not found: " + resultPath);
        }
        return JsonNode.Parse(File.ReadAllText(resultPath))!;
    }
}
