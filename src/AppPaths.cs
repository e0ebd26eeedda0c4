/*
 * Resolves the application's install root and derives every data, tool-project and configuration
 * path from it. The constructor fixes Agent4Root and WorkspaceRoot once; all other paths are
 * computed on each access from Agent4Root. Settings come from project_paths.json, which is re-read
 * and parsed on every call rather than cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

internal sealed class AppPaths
{
    public string Agent4Root { get; }
    public string WorkspaceRoot { get; }

    public string StandardsRoot => Path.Combine(Agent4Root, "data", "standards");
    public string KnowledgeRoot => Path.Combine(Agent4Root, "data", "knowledge");
    public string ReducerFrameworkPath => Path.Combine(KnowledgeRoot, "reducer_three_layer_framework.json");
    public string ManifestPath => Path.Combine(StandardsRoot, "manifest.json");
    public string RuntimeDir => Path.Combine(Agent4Root, "runtime");

    public string PartFeatureAuditProject =>
        Path.Combine(Agent4Root, "tools", "modeling-process", "PartFeatureAudit", "PartFeatureAudit.csproj");

    public string SectionBrepExtractorProject =>
        Path.Combine(Agent4Root, "tools", "model-diagnostics", "SectionBrepExtractor", "SectionBrepExtractor.csproj");

    public string BrepFaultProbeProject =>
        Path.Combine(Agent4Root, "tools", "model-diagnostics", "BrepFaultProbe", "BrepFaultProbe.csproj");

    public string MechanicalDiagnosticUsageDoc =>
        Path.Combine(Agent4Root, "tools", "model-diagnostics", "MECHANICAL_DIAGNOSTIC_USAGE.md");

    public string MechanicalKnowledgeIndexRoot =>
        Path.Combine(Agent4Root, "机械设计禁忌1000例_知识库提取", "diagnostic_index");

    public string ProjectPathsFile => Path.Combine(Agent4Root, "project_paths.json");

    public string ReducerModelDir => "D:\\Desktop\\减速器\\三维";

    /// <summary>
    /// Each access reads the file again, so edits to project_paths.json show up without restarting.
    /// </summary>
    public string SolidWorksExe => ReadProjectPathValue("solidworks_exe");

    public string ApiRoot { get; } = AppContext.BaseDirectory;

    public AppPaths()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs from the executable's directory toward the drive root, stopping at the first
        // folder that holds project_paths.json.
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "project_paths.json")))
        {
            dir = dir.Parent;
        }

        var root = dir?.FullName;
        if (root == null)
        {
            // With no marker found, falls back to four levels above the base directory, e.g.
            // X/a/b/c/d/ resolves to X.
            root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        }

        Agent4Root = root;
        // At a filesystem root there is no parent, so WorkspaceRoot equals Agent4Root.
        WorkspaceRoot = Directory.GetParent(Agent4Root)?.FullName ?? Agent4Root;
    }

    public Dictionary<string, object> ReadProjectPaths()
    {
        if (!File.Exists(ProjectPathsFile))
        {
            return new Dictionary<string, object>();
        }

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(ProjectPathsFile));
            // Every value is stored as its text form: strings as their content, numbers or nested
            // objects as raw JSON. A duplicate property name makes ToDictionary throw, which the
            // catch turns into an empty dictionary.
            return doc.RootElement.EnumerateObject()
                .ToDictionary(p => p.Name, p => (object)p.Value.ToString());
        }
        catch
        {
            return new Dictionary<string, object>();
        }
    }

    private string ReadProjectPathValue(string key)
    {
        if (!File.Exists(ProjectPathsFile))
        {
            return "";
        }

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(ProjectPathsFile));
            // A missing key, missing file or unparsable JSON all yield "", so callers cannot tell
            // these apart.
            return doc.RootElement.TryGetProperty(key, out var value) ? value.ToString() : "";
        }
        catch
        {
            return "";
        }
    }
}
