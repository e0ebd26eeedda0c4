/*
 * Gets a part's modeling steps by running the PartFeatureAudit tool project through dotnet run,
 * either on the active part or on a given file. It then reads the JSON the tool writes and
 * normalises it through SkillFlow. Each run writes to its own new file under the runtime
 * directory.
 */
using System.Text.Json;

/// <summary>
/// Reads a part's feature tree as modeling steps through the PartFeatureAudit tool, which runs out
/// of process because it drives SolidWorks.
/// </summary>
internal sealed class SolidWorksExtractor
{
    private readonly AppPaths _paths;

    public SolidWorksExtractor(AppPaths paths)
    {
        _paths = paths;
    }

    public Task<List<SkillStep>> AuditActivePartAsync() => RunAuditAsync("--active-part");

    public Task<List<SkillStep>> AuditPartAsync(string partPath)
    {
        if (string.IsNullOrWhiteSpace(partPath))
        {
            throw new ArgumentException("part_path is required.", nameof(partPath));
        }
        // Surrounding whitespace and double quotes are stripped, so a path pasted with quotes
        // resolves. A relative path resolves against the process's current directory.
        var full = Path.GetFullPath(partPath.Trim().Trim('"'));
        if (!File.Exists(full))
        {
            throw new FileNotFoundException("part file not found: " + full);
        }
        return RunAuditAsync("--part-path", full);
    }

    private async Task<List<SkillStep>> RunAuditAsync(params string[] source)
    {
        var projectPath = _paths.PartFeatureAuditProject;
        if (!File.Exists(projectPath))
        {
            throw new FileNotFoundException("tool project not found: " + projectPath);
        }
        // A GUID file name keeps concurrent audits from writing to the same output. These files
        // are not deleted here.
        var outputPath = Path.Combine(_paths.RuntimeDir, "part-feature-audit", Guid.NewGuid().ToString("N") + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

        var result = await ToolProcess.RunAsync("dotnet", ToolProcess.DotnetRun(projectPath, source.Concat(new[] { "--output", outputPath })), _paths.Agent4Root);
        // A non-zero exit puts both captured streams into the exception text, so the tool's own
        // error is visible.
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"PartFeatureAudit failed. exit={result.ExitCode}\n{result.StandardOutput}\n{result.StandardError}");
        }

        // The file is read only after a zero exit. Its root goes to NormalizeSteps, so any step
        // shape that method accepts will do.
        using var doc = JsonDocument.Parse(await File.ReadAllTextAsync(outputPath));
        return SkillFlow.NormalizeSteps(doc.RootElement);
    }
}
