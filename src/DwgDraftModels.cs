/// <summary>
/// One category file of an extraction, as listed in its manifest.
/// </summary>
internal sealed class DwgDraftCategoryFile
{
    public string Category { get; set; } = "";
    public string File { get; set; } = "";
    public string FullPath { get; set; } = "";
    public int ItemCount { get; set; }
    public bool Exists { get; set; }
}

internal sealed class DwgDraftInstallation
{
    public bool Found { get; set; }
    public string DefaultProgId { get; set; } = "";
    public List<DwgDraftProgIdInfo> ProgIds { get; set; } = new();
    public List<string> AcadExeCandidates { get; set; } = new();
    public List<string> Notes { get; set; } = new();
}

/// <summary>
/// The rows of one drawing, gathered by category while its entities are read.
/// </summary>
internal sealed class DwgDraftDocumentExtraction
{
    public int ModelSpaceCount { get; set; }
    public int PaperSpaceCount { get; set; }
    public Dictionary<string, int> TypeCounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Dictionary<string, object?>> EntitiesCommon { get; set; } = new();
    public List<Dictionary<string, object?>> Geometry { get; set; } = new();
    public List<Dictionary<string, object?>> Annotations { get; set; } = new();
    public List<Dictionary<string, object?>> Dimensions { get; set; } = new();
    public List<Dictionary<string, object?>> DimensionalTolerances { get; set; } = new();
    public List<Dictionary<string, object?>> Roughness { get; set; } = new();
    public List<Dictionary<string, object?>> GeometricTolerances { get; set; } = new();
    public List<Dictionary<string, object?>> Datums { get; set; } = new();
    public List<Dictionary<string, object?>> UnknownEntities { get; set; } = new();
}
