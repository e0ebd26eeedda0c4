/*
 * Runs a fixed chain of external tools that rebuilds the student's drawing views inside the active
 * SolidWorks drawing, then produces the images and context for an AI diagnostic. RunFullAsync
 * starts each stage as a separate dotnet project or PowerShell script, and each stage writes into
 * its own numbered folder under the pipeline directory. Later stages read files that earlier
 * stages wrote, so the order of the stages matters. After each change to the SolidWorks drawing,
 * the drawing is exported to DWG and extracted again. The stage results gather into one list that
 * goes into the manifest, and the two final PNGs feed AnalyzeAsync. BuildToleranceContext is a
 * separate entry point that only assembles context from folders that already exist.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed partial class DrawingAssemblyDiagnosticService
{
    /// <summary>
    /// Supplies Agent4Root, the base folder for the PowerShell stage scripts.
    /// </summary>
    private readonly AppPaths _paths;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    public DrawingAssemblyDiagnosticService(AppPaths paths, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _paths = paths;
        _configuration = configuration;
    }

    /// <summary>
    /// Each RunDotnetProjectAsync or RunPowerShellScriptAsync result is appended to commands in run
    /// order, and the manifest records that list. The SolidWorks stages all pass
    /// --use-active-drawing, so they act one after another on whatever drawing is open. Every
    /// placement or alignment stage changes that drawing before the next export reads it.
    /// </summary>
    public async Task<DrawingAssemblyAnalysisResult> RunFullAsync(DrawingAssemblyFullRunRequest request)
    {
        // The expected extension and the request property name are passed along with each path, so
        // the check can report which input was wrong.
        var studentDwg = RequireExistingFile(request.StudentDwgPath, ".dwg", "StudentDwgPath");
        var modelPath = RequireExistingFile(request.ModelPath, ".sldasm", "ModelPath");
        // The same folder name is passed to WriteLatestPointer at the end, which ties the latest
        // pointer to this output folder.
        var outputDir = PrepareOutputDir(request.OutputDir, "drawing-assembly-diagnostics");
        var pipelineDir = Path.Combine(outputDir, "pipeline");
        // Resolved from the request, the model path and the pipeline folder before any stage runs,
        // so the analysis at the end and the manifest both use the same value.
        var mechanicalContextDir = ResolveMechanicalContextDir(request.MechanicalContextDir, modelPath, pipelineDir);
        // Creates the output folder and the pipeline folder under it; if they already exist, the
        // call does nothing.
        Directory.CreateDirectory(pipelineDir);

        var commands = new List<DrawingAssemblyCommandResult>();

        // Stage 01 extracts the original, unaligned student DWG. Its main-view-signature.json is
        // the target that stage 04 ranks candidates against.
        var studentInitialExtraction = Path.Combine(pipelineDir, "01_student_main_view_extraction");
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("AutoCadDwgExtractor"),
            [
                "--drawing-path", studentDwg,
                "--output-dir", studentInitialExtraction,
                "--visible", request.Visible.ToString().ToLowerInvariant(),
                "--close-after-extract", "true",
                "--max-entities", request.MaxEntities.ToString()
            ],
            "01_extract_student_main_view"));
        // This signature is passed to the ranking script in stage 04, so it must exist before the
        // candidate stages run.
        RequireFile(Path.Combine(studentInitialExtraction, "main-view-signature.json"), "student main-view signature");

        // Stages 02 and 03 export one candidate DWG per SolidWorks view orientation and extract
        // each one. The extraction script receives candidate-views.json, which lists the exported
        // candidates.
        var candidateDir = Path.Combine(pipelineDir, "02_solidworks_candidates");
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("SolidWorksViewCandidateGenerator"),
            [
                "--model", modelPath,
                "--use-active-drawing",
                "--export-candidate-dwgs-sequential",
                "--output-dir", candidateDir
            ],
            "02_export_solidworks_candidate_views"));
        // RequireFile returns the path it checked, which lets the call double as the variable
        // assignment.
        var candidateViewsJson = RequireFile(Path.Combine(candidateDir, "candidate-views.json"), "candidate views");
        var candidateExtractionRoot = Path.Combine(candidateDir, "autocad-extractions-relative");
        commands.Add(await RunPowerShellScriptAsync(
            Path.Combine(_paths.Agent4Root, "tools", "drawing-diagnostics", "SolidWorksViewCandidateGenerator", "ExtractCandidateDwgsSequential.ps1"),
            [
                "-CandidateViewsJson", candidateViewsJson,
                "-OutputRoot", candidateExtractionRoot,
                request.Visible ? "-Visible" : ""
            ],
            "03_extract_candidate_dwgs"));
        // Compares each extracted candidate with the student signature from stage 01. Its output,
        // candidate-ranking-relative.json, is written under the candidate extraction root and read
        // by stage 05.
        commands.Add(await RunPowerShellScriptAsync(
            Path.Combine(_paths.Agent4Root, "tools", "drawing-diagnostics", "SolidWorksViewCandidateGenerator", "RankExtractedCandidateDwgs.ps1"),
            [
                "-TargetSignaturePath", Path.Combine(studentInitialExtraction, "main-view-signature.json"),
                "-CandidateExtractionRoot", candidateExtractionRoot,
                "-CandidateViewsJson", candidateViewsJson
            ],
            "04_rank_candidate_views"));

        var rankingPath = RequireFile(Path.Combine(candidateExtractionRoot, "candidate-ranking-relative.json"), "candidate ranking");
        var placedMainViewDir = Path.Combine(pipelineDir, "05_placed_main_view");
        // Places the main view in the active drawing according to the ranking. This stage also
        // writes candidate-result.json, which is read later for the orientation name.
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("SolidWorksViewCandidateGenerator"),
            [
                "--model", modelPath,
                "--use-active-drawing",
                "--place-main-view",
                "--ranking-json", rankingPath,
                "--output-dir", placedMainViewDir
            ],
            "05_place_main_view"));

        // Stage 06 exports the drawing as it stands after main-view placement. That DWG serves as
        // the frame reference for aligning the student DWG in stage 07.
        var swBeforeAlignDir = Path.Combine(pipelineDir, "06_sw_current_dwg_before_origin_align");
        var swBeforeAlignDwg = Path.Combine(swBeforeAlignDir, "solidworks-current-before-origin-align.dwg");
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("SolidWorksViewCandidateGenerator"),
            [
                "--model", modelPath,
                "--use-active-drawing",
                "--export-active-drawing-dwg",
                "--dwg", swBeforeAlignDwg,
                "--output-dir", swBeforeAlignDir
            ],
            "06_export_current_solidworks_dwg"));
        RequireFile(swBeforeAlignDwg, "fresh SolidWorks DWG before origin alignment");

        // The aligned copy keeps the student file's base name plus a fixed suffix. For example,
        // part.dwg becomes part.aligned-to-solidworks-frame.dwg.
        var alignedStudentDir = Path.Combine(pipelineDir, "07_aligned_student_dwg");
        var alignedStudentDwg = Path.Combine(alignedStudentDir, Path.GetFileNameWithoutExtension(studentDwg) + ".aligned-to-solidworks-frame.dwg");
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("DwgSheetFrameAligner"),
            [
                "--reference-dwg", swBeforeAlignDwg,
                "--student-dwg", studentDwg,
                "--output-dwg", alignedStudentDwg,
                "--visible", request.Visible.ToString().ToLowerInvariant(),
                "--close-after-align", "true"
            ],
            "07_align_student_dwg_to_sw_frame"));
        // From here on, all student geometry comes from the aligned DWG, not from the original.
        // Regions, signatures and PNGs are therefore in the frame of the SolidWorks export.
        RequireFile(alignedStudentDwg, "aligned student DWG");
        var alignedStudentExtraction = Path.Combine(alignedStudentDir, "extraction");
        // Stage 08 writes main-view-signature.json, main-view-selection.json, view-regions.json
        // and section-cut-symbols.json. Stages 10, 12, 13, 16, 17, 18, 20 and 21 read these files.
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("AutoCadDwgExtractor"),
            [
                "--drawing-path", alignedStudentDwg,
                "--output-dir", alignedStudentExtraction,
                "--visible", request.Visible.ToString().ToLowerInvariant(),
                "--close-after-extract", "true",
                "--max-entities", request.MaxEntities.ToString()
            ],
            "08_extract_aligned_student_dwg"));

        // The SolidWorks export is extracted in the multiview inner-frame seed mode. Unlike the
        // later extractions, this one is not given the student's main-view selection.
        var swBeforeAlignExtraction = Path.Combine(swBeforeAlignDir, "extraction");
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("AutoCadDwgExtractor"),
            [
                "--drawing-path", swBeforeAlignDwg,
                "--output-dir", swBeforeAlignExtraction,
                "--main-view-seed-mode", "solidworks-multiview-inner-frame",
                "--visible", request.Visible.ToString().ToLowerInvariant(),
                "--close-after-extract", "true",
                "--max-entities", request.MaxEntities.ToString()
            ],
            "09_extract_solidworks_current_dwg"));

        // Takes the orientation name that stage 05 recorded for the placed main view, or the
        // literal fallback if FirstNonEmpty finds none. The same name is passed to the
        // projected-view and section-view stages.
        var placedMainViewName = FirstNonEmpty(
            ReadPlacedMainViewOrientationName(Path.Combine(placedMainViewDir, "candidate-result.json")),
            "agent4_main_view");
        var originAlignDir = Path.Combine(pipelineDir, "10_aligned_solidworks_main_view_origin");
        // Aligns the SolidWorks main view origin using the aligned student signature from stage 08
        // and the reference signature from stage 09. Both extractions must have run first.
        var originAlignArgs = new List<string>
        {
            "--model", modelPath,
            "--use-active-drawing",
            "--align-main-view-origin",
            "--student-signature", Path.Combine(alignedStudentExtraction, "main-view-signature.json"),
            "--reference-signature", Path.Combine(swBeforeAlignExtraction, "main-view-signature.json"),
            "--output-dir", originAlignDir
        };
        // The orientation argument is added only when a name is present. Otherwise the tool
        // receives the arguments without it.
        if (!string.IsNullOrWhiteSpace(placedMainViewName))
        {
            originAlignArgs.Add("--main-view-orientation-name");
            originAlignArgs.Add(placedMainViewName);
        }
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("SolidWorksViewCandidateGenerator"),
            originAlignArgs,
            "10_align_solidworks_main_view_origin"));

        // Stages 11 and 12 export the drawing again and extract it after the origin shift. This
        // extraction is seeded with the student's main-view selection, so its main view is picked
        // with the student's choice as a reference.
        var swAfterAlignDir = Path.Combine(pipelineDir, "11_sw_current_dwg_after_origin_align");
        var swAfterAlignDwg = Path.Combine(swAfterAlignDir, "solidworks-current-after-origin-align.dwg");
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("SolidWorksViewCandidateGenerator"),
            [
                "--model", modelPath,
                "--use-active-drawing",
                "--export-active-drawing-dwg",
                "--dwg", swAfterAlignDwg,
                "--output-dir", swAfterAlignDir
            ],
            "11_export_origin_aligned_solidworks_dwg"));
        RequireFile(swAfterAlignDwg, "fresh SolidWorks DWG after origin alignment");

        var swAfterAlignExtraction = Path.Combine(swAfterAlignDir, "extraction");
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("AutoCadDwgExtractor"),
            [
                "--drawing-path", swAfterAlignDwg,
                "--output-dir", swAfterAlignExtraction,
                "--main-view-seed-mode", "solidworks-multiview-inner-frame",
                "--main-view-reference-selection", Path.Combine(alignedStudentExtraction, "main-view-selection.json"),
                "--visible", request.Visible.ToString().ToLowerInvariant(),
                "--close-after-extract", "true",
                "--max-entities", request.MaxEntities.ToString()
            ],
            "12_extract_origin_aligned_solidworks_dwg"));

        // Student regions are read from the aligned extraction folder and recorded as stage 13
        // debug output.
        var studentRegions = ReadStudentViewRegions(alignedStudentExtraction);
        BuildStageDebugDir("13_student_view_regions", new { alignedStudentExtraction, regions = studentRegions });

        // Only the two projected kinds are kept, and their order follows the region list. A right
        // candidate maps to direction "right"; any other kept kind maps to "down".
        var projectedRegions = studentRegions
            .Where(region => region.Kind is "bottom_view_candidate" or "right_of_main_view_candidate")
            .ToList();
        var projectedIndex = 0;
        // Found before the loop, even when no projected regions exist. First throws
        // InvalidOperationException if no region has kind main_view.
        var mainRegion = studentRegions.First(region => region.Kind == "main_view");
        foreach (var projectedRegion in projectedRegions)
        {
            // The counter is formatted as two digits. The first right-hand region gives the stage
            // name and folder 14_place_projected_view_01_right.
            projectedIndex++;
            var direction = projectedRegion.Kind == "right_of_main_view_candidate" ? "right" : "down";
            var projectedName = direction == "right" ? "agent4_right_projected_view" : "agent4_bottom_projected_view";
            // Places the projected view based on where the student's region sits relative to the
            // student's main view.
            var placement = InitialProjectedViewPlacement(mainRegion.Bounds, projectedRegion.Bounds, direction);
            // Placement values are divided by 1000 for the -m arguments and formatted with the
            // invariant culture, so the decimal point is always a dot. For example, X 250 becomes
            // 0.25.
            commands.Add(await RunDotnetProjectAsync(
                DrawingToolProject("SolidWorksViewCandidateGenerator"),
                [
                    "--model", modelPath,
                    "--use-active-drawing",
                    "--place-projected-view",
                    "--main-view-orientation-name", placedMainViewName,
                    "--projected-view-name", projectedName,
                    "--projected-view-direction", direction,
                    "--projected-view-x-m", (placement.X / 1000d).ToString(CultureInfo.InvariantCulture),
                    "--projected-view-y-m", (placement.Y / 1000d).ToString(CultureInfo.InvariantCulture),
                    "--output-dir", Path.Combine(pipelineDir, $"14_place_projected_view_{projectedIndex:00}_{direction}")
                ],
                $"14_place_projected_view_{projectedIndex:00}_{direction}"));
        }

        // Stages 15 and 16 export and extract the drawing with the projected views added. The
        // view-regions.json from stage 16 is the reference for the alignment in stage 17.
        var swWithProjectedViewsDir = Path.Combine(pipelineDir, "15_sw_current_dwg_with_projected_views");
        var swWithProjectedViewsDwg = Path.Combine(swWithProjectedViewsDir, "solidworks-current-with-projected-views.dwg");
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("SolidWorksViewCandidateGenerator"),
            [
                "--model", modelPath,
                "--use-active-drawing",
                "--export-active-drawing-dwg",
                "--dwg", swWithProjectedViewsDwg,
                "--output-dir", swWithProjectedViewsDir
            ],
            "15_export_solidworks_dwg_with_projected_views"));
        RequireFile(swWithProjectedViewsDwg, "SolidWorks DWG with projected views");
        var swWithProjectedViewsExtraction = Path.Combine(swWithProjectedViewsDir, "extraction");
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("AutoCadDwgExtractor"),
            [
                "--drawing-path", swWithProjectedViewsDwg,
                "--output-dir", swWithProjectedViewsExtraction,
                "--main-view-seed-mode", "solidworks-multiview-inner-frame",
                "--main-view-reference-selection", Path.Combine(alignedStudentExtraction, "main-view-selection.json"),
                "--visible", request.Visible.ToString().ToLowerInvariant(),
                "--close-after-extract", "true",
                "--max-entities", request.MaxEntities.ToString()
            ],
            "16_extract_solidworks_dwg_with_projected_views"));

        // Rebuilds the direction and view name the same way as the placement loop, so each
        // alignment targets the view placed for that region. Down views align along y, right views
        // along x.
        foreach (var projectedRegion in projectedRegions)
        {
            var direction = projectedRegion.Kind == "right_of_main_view_candidate" ? "right" : "down";
            var projectedName = direction == "right" ? "agent4_right_projected_view" : "agent4_bottom_projected_view";
            commands.Add(await RunDotnetProjectAsync(
                DrawingToolProject("SolidWorksViewCandidateGenerator"),
                [
                    "--model", modelPath,
                    "--use-active-drawing",
                    "--align-orthographic-views-to-regions",
                    "--projected-view-name", projectedName,
                    "--projected-view-direction", direction,
                    "--student-view-regions", Path.Combine(alignedStudentExtraction, "view-regions.json"),
                    "--reference-view-regions", Path.Combine(swWithProjectedViewsExtraction, "view-regions.json"),
                    "--alignment-axis", direction == "down" ? "y" : "x",
                    "--output-dir", Path.Combine(pipelineDir, "17_align_projected_view_" + direction)
                ],
                "17_align_projected_view_" + direction));
        }

        // Section views are placed only when the aligned student extraction reports section cut
        // symbols. Otherwise the skip and its reason are recorded in a debug folder, and the run
        // continues.
        if (HasSectionCutSymbols(Path.Combine(alignedStudentExtraction, "section-cut-symbols.json")))
        {
            commands.Add(await RunDotnetProjectAsync(
                DrawingToolProject("SolidWorksViewCandidateGenerator"),
                [
                    "--model", modelPath,
                    "--use-active-drawing",
                    "--place-section-views",
                    "--main-view-orientation-name", placedMainViewName,
                    "--section-cut-symbols", Path.Combine(alignedStudentExtraction, "section-cut-symbols.json"),
                    "--output-dir", Path.Combine(pipelineDir, "18_place_section_views")
                ],
                "18_place_section_views"));
        }
        else
        {
            BuildStageDebugDir("18_place_section_views_skipped", new
            {
                reason = "no_section_cut_symbols",
                sectionCutSymbolsPath = Path.Combine(alignedStudentExtraction, "section-cut-symbols.json")
            });
        }

        // Stages 19 and 20 export and extract the drawing after the section-view step, whether or
        // not that step ran.
        var swWithOtherViewsDir = Path.Combine(pipelineDir, "19_sw_current_dwg_with_other_views");
        var swWithOtherViewsDwg = Path.Combine(swWithOtherViewsDir, "solidworks-current-with-other-views.dwg");
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("SolidWorksViewCandidateGenerator"),
            [
                "--model", modelPath,
                "--use-active-drawing",
                "--export-active-drawing-dwg",
                "--dwg", swWithOtherViewsDwg,
                "--output-dir", swWithOtherViewsDir
            ],
            "19_export_solidworks_dwg_with_other_views"));
        RequireFile(swWithOtherViewsDwg, "SolidWorks DWG with other views");
        var swWithOtherViewsExtraction = Path.Combine(swWithOtherViewsDir, "extraction");
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("AutoCadDwgExtractor"),
            [
                "--drawing-path", swWithOtherViewsDwg,
                "--output-dir", swWithOtherViewsExtraction,
                "--main-view-seed-mode", "solidworks-multiview-inner-frame",
                "--main-view-reference-selection", Path.Combine(alignedStudentExtraction, "main-view-selection.json"),
                "--visible", request.Visible.ToString().ToLowerInvariant(),
                "--close-after-extract", "true",
                "--max-entities", request.MaxEntities.ToString()
            ],
            "20_extract_solidworks_dwg_with_other_views"));
        // Section alignment needs section regions on both sides, the student's from stage 08 and
        // SolidWorks' from stage 20. If either side lacks them, the skip reason and both file
        // paths are recorded instead.
        if (HasSectionViewRegions(Path.Combine(alignedStudentExtraction, "view-regions.json"))
            && HasSectionViewRegions(Path.Combine(swWithOtherViewsExtraction, "view-regions.json")))
        {
            commands.Add(await RunDotnetProjectAsync(
                DrawingToolProject("SolidWorksViewCandidateGenerator"),
                [
                    "--model", modelPath,
                    "--use-active-drawing",
                    "--align-section-views-to-regions",
                    "--student-view-regions", Path.Combine(alignedStudentExtraction, "view-regions.json"),
                    "--reference-view-regions", Path.Combine(swWithOtherViewsExtraction, "view-regions.json"),
                    "--output-dir", Path.Combine(pipelineDir, "21_align_section_views")
                ],
                "21_align_section_views"));
        }
        else
        {
            BuildStageDebugDir("21_align_section_views_skipped", new
            {
                reason = "student_or_solidworks_section_regions_missing",
                studentViewRegionsPath = Path.Combine(alignedStudentExtraction, "view-regions.json"),
                solidWorksViewRegionsPath = Path.Combine(swWithOtherViewsExtraction, "view-regions.json")
            });
        }

        // Exports the finished SolidWorks drawing. This DWG is the source that the ownership
        // drawer colours, and its extraction folder is listed in the manifest.
        var finalSwDrawingDir = Path.Combine(pipelineDir, "22_final_solidworks_drawing_dwg");
        var finalSwDrawingDwg = Path.Combine(finalSwDrawingDir, "solidworks-final-all-views.dwg");
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("SolidWorksViewCandidateGenerator"),
            [
                "--model", modelPath,
                "--use-active-drawing",
                "--export-active-drawing-dwg",
                "--dwg", finalSwDrawingDwg,
                "--output-dir", finalSwDrawingDir
            ],
            "19_export_final_solidworks_all_views_dwg"));
        RequireFile(finalSwDrawingDwg, "final SolidWorks all-view DWG");
        var finalSwExtraction = Path.Combine(finalSwDrawingDir, "extraction");
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("AutoCadDwgExtractor"),
            [
                "--drawing-path", finalSwDrawingDwg,
                "--output-dir", finalSwExtraction,
                "--main-view-seed-mode", "solidworks-multiview-inner-frame",
                "--main-view-reference-selection", Path.Combine(alignedStudentExtraction, "main-view-selection.json"),
                "--visible", request.Visible.ToString().ToLowerInvariant(),
                "--close-after-extract", "true",
                "--max-entities", request.MaxEntities.ToString()
            ],
            "20_extract_final_solidworks_all_views_dwg"));

        // A synthetic all_views region covering the union of every student region is added. The
        // PNG exporter therefore produces all_views.png, which the code below requires.
        var pngBounds = UnionBounds(studentRegions.Select(region => region.Bounds));
        var pngRegions = studentRegions
            .Append(new DrawingViewRegion("all_views", "all_views", "all_views", pngBounds))
            .ToList();
        BuildStageDebugDir("21_png_export_regions", new
        {
            alignedStudentExtraction,
            regions = pngRegions
        });

        // The student PNGs are taken from the aligned student DWG. Annotations that lie inside the
        // bounds are kept.
        var studentPngDir = Path.Combine(pipelineDir, "21_student_view_pngs");
        var studentPngArgs = new List<string>
        {
            "--drawing-path", alignedStudentDwg,
            "--output-dir", studentPngDir,
            "--include-annotations-in-bounds"
        };
        // The same region list is used again for the ownership PNGs, so both all_views images
        // cover the same area of the sheet.
        studentPngArgs.AddRange(BuildViewBoundsArgs(pngRegions));
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("DwgViewPngExporter"),
            studentPngArgs,
            "21_export_student_view_pngs"));
        var studentViewPng = RequireFile(Path.Combine(studentPngDir, "all_views.png"), "student all-views PNG");

        // Probes the SolidWorks drawing on a grid of hover points spaced request.OwnershipStepMm
        // apart. Each result goes to a JSONL file, with the step written in invariant-culture
        // format.
        var ownershipDir = Path.Combine(pipelineDir, "22_ownership");
        var ownershipJsonl = Path.Combine(ownershipDir, "ownership-grid.jsonl");
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("SolidWorksHoverProbe"),
            [
                "--hover-grid",
                "--views-only",
                "--step-mm", request.OwnershipStepMm.ToString(CultureInfo.InvariantCulture),
                "--hover-delay-ms", request.HoverDelayMs.ToString(),
                "--zoom-fit-delay-ms", request.ZoomFitDelayMs.ToString(),
                "--output", ownershipJsonl
            ],
            "22_probe_solidworks_ownership_grid"));
        RequireFile(ownershipJsonl, "ownership JSONL");

        // Colours the final SolidWorks DWG from the ownership grid and also writes a report and a
        // legend. It gets one --view-bounds-mm pair for each student region but not for the
        // synthetic all_views region.
        var ownershipDwg = Path.Combine(ownershipDir, "solidworks-ownership-colored.dwg");
        var ownershipArgs = new List<string>
        {
            "--input-jsonl", ownershipJsonl,
            "--source-dwg", finalSwDrawingDwg,
            "--output-dwg", ownershipDwg,
            "--report", Path.Combine(ownershipDir, "ownership-report.json"),
            "--legend", Path.Combine(ownershipDir, "ownership-legend.txt"),
            "--color-entities"
        };
        foreach (var region in studentRegions)
        {
            ownershipArgs.Add("--view-bounds-mm");
            ownershipArgs.Add(region.Bounds.ToCliString());
        }
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("DwgOwnershipContourDrawer"),
            ownershipArgs,
            "23_draw_ownership_colored_dwg"));
        RequireFile(ownershipDwg, "ownership colored DWG");

        var ownershipPngDir = Path.Combine(pipelineDir, "24_ownership_view_pngs");
        var ownershipPngArgs = new List<string>
        {
            "--drawing-path", ownershipDwg,
            "--output-dir", ownershipPngDir,
            "--include-annotations-in-bounds"
        };
        ownershipPngArgs.AddRange(BuildViewBoundsArgs(pngRegions));
        commands.Add(await RunDotnetProjectAsync(
            DrawingToolProject("DwgViewPngExporter"),
            ownershipPngArgs,
            "24_export_ownership_view_pngs"));
        var ownershipPng = RequireFile(Path.Combine(ownershipPngDir, "all_views.png"), "ownership all-views PNG");

        // The manifest lists the input paths, the final artifacts and every stage result. It is
        // written before the AI analysis runs, so it exists even if the analysis fails.
        var manifest = new
        {
            schemaVersion = "agent4.drawing_assembly.full_pipeline.v1",
            mode = "assembly_drawing_only",
            modelDrawingPipelineNote = "DWG files are processed only by backend tools. AI receives PNG images and structured summaries, never DWG files.",
            studentDwgPath = studentDwg,
            modelPath,
            outputDir,
            pipelineDir,
            finalGeometry = new
            {
                studentViewPng,
                ownershipPng,
                alignedStudentDwgExtractionDir = alignedStudentExtraction,
                mechanicalContextDir,
                studentPngExportDir = studentPngDir,
                ownershipPngExportDir = ownershipPngDir,
                solidWorksFinalDrawingDwg = finalSwDrawingDwg,
                solidWorksFinalDrawingExtractionDir = finalSwExtraction
            },
            commands
        };
        WriteJson(Path.Combine(pipelineDir, "pipeline_manifest.json"), manifest);

        // The analysis runs on the two PNGs and on the aligned student DWG and its extraction. It
        // also receives the pipeline folder as its working folder.
        var analysis = await AnalyzeAsync(new DrawingAssemblyAnalysisRequest
        {
            ViewId = "main_view",
            WorkDir = pipelineDir,
            StudentViewImage = studentViewPng,
            OwnershipImage = ownershipPng,
            StudentDwgPath = alignedStudentDwg,
            DwgExtractionDir = alignedStudentExtraction,
            MechanicalContextDir = mechanicalContextDir,
            OutputDir = outputDir,
            AiModel = request.AiModel,
            AiTextModel = request.AiTextModel
        });
        // On success the stage and message are replaced with the full-pipeline values. On failure
        // the analysis message is kept, and only the stage changes.
        analysis.Stage = analysis.Ok ? "full_pipeline_completed" : "full_pipeline_ai_failed";
        analysis.Message = analysis.Ok ? "Full drawing assembly diagnostic completed." : analysis.Message;
        analysis.PipelineManifestPath = Path.Combine(pipelineDir, "pipeline_manifest.json");
        // Replaced with the original student DWG path, although the analysis request was given the
        // aligned DWG.
        analysis.StudentDwgPath = studentDwg;
        analysis.ModelPath = modelPath;
        analysis.Artifacts = BuildArtifacts(outputDir);
        // Written after the artifacts are filled in, so analysis_result.json includes them and the
        // pointer is updated last.
        WriteJson(Path.Combine(outputDir, "analysis_result.json"), analysis);
        WriteLatestPointer(outputDir, "drawing-assembly-diagnostics");
        return analysis;
    }

    /// <summary>
    /// Runs no tools. It resolves the extraction, mechanical context and ownership context folders
    /// from the request, builds the ownership context from its folder, and combines the three for
    /// the tolerance assessment.
    /// </summary>
    public JsonNode BuildToleranceContext(DrawingToleranceContextRequest request)
    {
        var extractionDir = ResolveOptionalDir(request.DwgExtractionDir);
        var mechanicalContextDir = ResolveOptionalDir(request.MechanicalContextDir);
        var ownershipContextDir = ResolveOptionalDir(request.OwnershipContextDir);
        var ownership = BuildDrawingOwnershipContext(ownershipContextDir);
        return BuildToleranceAssessmentContext(extractionDir, mechanicalContextDir, ownership);
    }
}
