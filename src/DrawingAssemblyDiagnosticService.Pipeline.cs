/*
 * Shared helpers for the drawing-assembly pipeline: they validate input paths, locate and run
 * external tools, read JSON that extraction steps leave on disk, and build tool arguments and
 * debug paths. Both run helpers go through RunToolAsync, which refuses a missing tool file and
 * throws on any nonzero exit, so a returned result always has exit code 0. The JSON readers take
 * either a bare array or an object that wraps one.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

internal sealed partial class DrawingAssemblyDiagnosticService
{
    private static string RequireExistingFile(string path, string extension, string paramName)
    {
        // Blank input fails first; after that, surrounding whitespace and double quotes are
        // stripped, so a pasted "parts/x.DWG" that keeps its quotes still resolves.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException($"{paramName} is required.", paramName);
        }
        var full = Path.GetFullPath(path.Trim().Trim('"'));
        // Existence is tested before the extension, so a missing file reports not found whatever
        // its extension; extension must include the dot, as ".dwg", and matches ignoring case.
        if (!File.Exists(full))
        {
            throw new FileNotFoundException($"{paramName} not found: {full}");
        }
        if (!Path.GetExtension(full).Equals(extension, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"{paramName} must be a {extension} file: {full}");
        }
        return full;
    }

    private static string RequireFile(string path, string what) =>
        File.Exists(path) ? path : throw new FileNotFoundException($"{what} not found: {path}");

    /// <summary>
    /// Tool "x" maps to Agent4Root/tools/drawing-diagnostics/x/x.csproj.
    /// </summary>
    private string DrawingToolProject(string tool) =>
        Path.Combine(_paths.Agent4Root, "tools", "drawing-diagnostics", tool, tool + ".csproj");

    private Task<DrawingAssemblyCommandResult> RunDotnetProjectAsync(string projectPath, IReadOnlyList<string> args, string stepLabel) =>
        RunToolAsync("dotnet", ToolProcess.DotnetRun(projectPath, args), projectPath, args, stepLabel);

    /// <summary>Runs a script with PowerShell 7 (pwsh); blank arguments are left out.</summary>
    private Task<DrawingAssemblyCommandResult> RunPowerShellScriptAsync(string scriptPath, IReadOnlyList<string> args, string stepLabel)
    {
        // Blank values drop out of both what the script receives and the recorded Arguments,
        // rather than being passed as empty strings.
        var arguments = args.Where(arg => !string.IsNullOrWhiteSpace(arg)).ToList();
        return RunToolAsync("pwsh", new[] { "-NoProfile", "-File", scriptPath }.Concat(arguments), scriptPath, arguments, stepLabel);
    }

    private async Task<DrawingAssemblyCommandResult> RunToolAsync(
        string program, IEnumerable<string> commandLine, string toolPath, IReadOnlyList<string> args, string stepLabel)
    {
        // Only toolPath, the project or script file, is checked here; the dotnet or pwsh program
        // itself is not.
        if (!File.Exists(toolPath))
        {
            throw new FileNotFoundException($"{stepLabel}: tool not found: {toolPath}");
        }

        var run = await ToolProcess.RunAsync(program, commandLine, _paths.Agent4Root);
        // The message carries the exit code, stdout and stderr, so the reason for the failure
        // survives in the exception.
        if (run.ExitCode != 0)
        {
            throw new InvalidOperationException($"{stepLabel} failed. exit={run.ExitCode}\n{run.StandardOutput}\n{run.StandardError}");
        }
        return new DrawingAssemblyCommandResult
        {
            StepLabel = stepLabel,
            ProjectPath = toolPath,
            Arguments = args.ToList(),
            ExitCode = run.ExitCode,
            StandardOutput = run.StandardOutput,
            StandardError = run.StandardError,
            StartedAt = run.StartedAt,
            CompletedAt = run.CompletedAt
        };
    }

    private static string ReadPlacedMainViewOrientationName(string candidateResultJson)
    {
        if (!File.Exists(candidateResultJson))
        {
            return "";
        }
        var root = JsonNode.Parse(File.ReadAllText(candidateResultJson));
        return FirstNonEmpty(JsonString(root?["orientation_name"]), JsonString(root?["main_view_orientation_name"]));
    }

    /// <summary>The view regions the extractor found in a drawing (view-regions.json).</summary>
    private static List<DrawingViewRegion> ReadStudentViewRegions(string extractionDir)
    {
        var path = RequireFile(Path.Combine(extractionDir, "view-regions.json"), "view regions");
        var root = JsonNode.Parse(File.ReadAllText(path));
        // Any other JSON shape yields an empty list; non-object entries are skipped and regions
        // with invalid bounds are dropped, so callers see only boxes with finite, ordered edges.
        return ((root as JsonArray) ?? (root?["regions"] as JsonArray) ?? new JsonArray())
            .OfType<JsonObject>()
            .Select(region => new DrawingViewRegion(JsonString(region["id"]), JsonString(region["kind"]), JsonString(region["label"]), ReadBoundsNode(region["bounds"])))
            .Where(region => region.Bounds.IsValid)
            .ToList();
    }

    /// <summary>Keeps what a pipeline stage decided under runtime/drawing-assembly-diagnostics/debug.</summary>
    private void BuildStageDebugDir(string stage, object data) =>
        WriteJson(Path.Combine(_paths.RuntimeDir, "drawing-assembly-diagnostics", "debug", SanitizeViewId(stage), "stage.json"), data);

    /// <summary>
    /// The sheet position (mm) of a projected view's centre: beside the main view for "right",
    /// under it otherwise, where the student drew it.
    /// </summary>
    private static (double X, double Y) InitialProjectedViewPlacement(DrawingViewBounds main, DrawingViewBounds projected, string direction) =>
        direction == "right" ? (projected.CenterX, main.CenterY) : (main.CenterX, projected.CenterY);

    private static bool HasSectionCutSymbols(string path)
    {
        if (!File.Exists(path))
        {
            return false;
        }
        var root = JsonNode.Parse(File.ReadAllText(path));
        // Any other shape makes Count null, and null > 0 is false; an empty array is false as
        // well.
        return ((root as JsonArray) ?? (root?["symbols"] as JsonArray))?.Count > 0;
    }

    /// <summary>
    /// Only the existence of the given file is tested; the regions are read from view-regions.json
    /// in its directory. Kind matches by case-insensitive substring, so "Section" and
    /// "partial_section" both count.
    /// </summary>
    private static bool HasSectionViewRegions(string viewRegionsJson) =>
        File.Exists(viewRegionsJson) && ReadStudentViewRegions(Path.GetDirectoryName(viewRegionsJson)!)
            .Any(region => region.Kind.Contains("section", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each region adds two arguments: id front with box 0,0,120,80 gives "--view-bounds-mm"
    /// followed by "front=0,0,120,80".
    /// </summary>
    private static IEnumerable<string> BuildViewBoundsArgs(IEnumerable<DrawingViewRegion> regions) =>
        regions.SelectMany(region => new[] { "--view-bounds-mm", region.Id + "=" + region.Bounds.ToCliString() });

    private static string SanitizeViewId(string value)
    {
        // Each run of other characters becomes one underscore, then underscores at the edges go:
        // "Section A-A" gives section_a-a. Null, "" or a name made only of non-ASCII letters falls
        // back to view.
        var id = Regex.Replace((value ?? "").ToLowerInvariant(), "[^a-z0-9_-]+", "_").Trim('_');
        return id.Length == 0 ? "view" : id;
    }
}
