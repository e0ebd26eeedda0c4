/*
 * Keeps an in-memory list of standard answers, loaded at construction from the manifest and from
 * the plan file that each entry names. Reload builds a new list and swaps it in only at the end,
 * so a parse error or a missing required property leaves the previous list in place. Lookups
 * ignore case, and a missing manifest yields an empty list.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

/// <summary>
/// The standard parts listed in data/standards/manifest.json, each read from its own plan file.
/// </summary>
internal sealed class KnowledgeRepository
{
    private readonly AppPaths _paths;
    private List<StandardAnswer> _standards = new();

    public KnowledgeRepository(AppPaths paths)
    {
        _paths = paths;
        Reload();
    }

    public void Reload()
    {
        var standards = new List<StandardAnswer>();
        if (File.Exists(_paths.ManifestPath))
        {
            using var manifest = JsonDocument.Parse(File.ReadAllText(_paths.ManifestPath));
            foreach (var entry in manifest.RootElement.GetProperty("standards").EnumerateArray())
            {
                // Plan paths are relative to StandardsRoot and are resolved with GetFullPath.
                var sourcePath = Path.GetFullPath(Path.Combine(_paths.StandardsRoot, entry.GetProperty("file").GetString() ?? ""));
                using var plan = JsonDocument.Parse(File.ReadAllText(sourcePath));
                // Without a kind property, the kind is the id up to its first hyphen: gear-01
                // gives gear.
                var id = entry.GetProperty("standard_id").GetString() ?? "";
                standards.Add(new StandardAnswer
                {
                    StandardId = id,
                    Title = entry.GetProperty("title").GetString() ?? "",
                    Kind = entry.TryGetProperty("kind", out var kind) ? kind.GetString() ?? "" : id.Split('-')[0],
                    SourcePath = sourcePath,
                    Steps = SkillFlow.NormalizeSteps(plan.RootElement)
                });
            }
        }

        _standards = standards;
    }

    public List<StandardAnswer> ListStandards(string query, string kind)
    {
        // Both filters trim their input; query matches a substring of either the id or the title.
        return _standards
            .Where(item => string.IsNullOrWhiteSpace(kind) || string.Equals(item.Kind, kind.Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(item => string.IsNullOrWhiteSpace(query)
                || item.StandardId.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)
                || item.Title.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public bool TryGet(string id, [NotNullWhen(true)] out StandardAnswer? standard)
    {
        // When ids are duplicated, the first one in manifest order wins.
        standard = _standards.FirstOrDefault(item => string.Equals(item.StandardId, id, StringComparison.OrdinalIgnoreCase));
        return standard is not null;
    }
}
