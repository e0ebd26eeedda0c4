/*
 * Plain data types for pulling entities out of a DWG drawing through a COM ProgId, either directly
 * or through a bridge. They cover the extraction request, the job handed to the bridge and its
 * result, the bridge heartbeat status, registered ProgId details, the extraction result and its
 * manifest, lookups of the latest extraction or of one category, and the rows gathered per
 * document. They hold no logic beyond their defaults. Category files are what link results,
 * manifests and lookups together.
 */
using System.Text.Json;

internal sealed class DwgDraftExtractRequest
{
    public string DrawingPath { get; set; } = "";
    public string DrawingPathBase64 { get; set; } = "";
    public string ProgId { get; set; } = "";
    /// <summary>
    /// Defaults to true, as does UseBridge; CloseAfterExtract starts false.
    /// </summary>
    public bool Visible { get; set; } = true;
    public bool CloseAfterExtract { get; set; }
    public string OutputDir { get; set; } = "";
    /// <summary>
    /// Defaults to 100000, the same as DwgBridgeJob.MaxEntities.
    /// </summary>
    public int MaxEntities { get; set; } = 100000;
    public string MainViewSeedMode { get; set; } = "";
    public string ReuseExtractionDir { get; set; } = "";
    /// <summary>
    /// UseBridge, BridgeTimeoutSeconds (600 by default) and DrawingPathBase64 have no field in
    /// DwgBridgeJob; the other options reappear there.
    /// </summary>
    public bool UseBridge { get; set; } = true;
    public int BridgeTimeoutSeconds { get; set; } = 600;
}

internal sealed class DwgBridgeJob
{
    /// <summary>
    /// JobId is repeated in DwgBridgeJobResult, which lets a result be matched to its job.
    /// </summary>
    public string JobId { get; set; } = "";
    public string DrawingPath { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public string ProgId { get; set; } = "";
    public bool Visible { get; set; } = true;
    public bool CloseAfterExtract { get; set; }
    public int MaxEntities { get; set; } = 100000;
    public string MainViewSeedMode { get; set; } = "";
    public string ReuseExtractionDir { get; set; } = "";
}

internal sealed class DwgBridgeJobResult
{
    /// <summary>
    /// Stdout and Stderr sit beside ExitCode and Error, so the bridge process output is kept
    /// together with the outcome.
    /// </summary>
    public bool Ok { get; set; }
    public string JobId { get; set; } = "";
    public int ExitCode { get; set; }
    public string Stdout { get; set; } = "";
    public string Stderr { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    public string Error { get; set; } = "";
}

internal sealed class DwgDraftBridgeStatus
{
    public bool Ok { get; set; }
    /// <summary>
    /// Alive is separate from Ok; Heartbeat and LastWriteTimeUtc are nullable, so they stay null
    /// unless a heartbeat was read.
    /// </summary>
    public bool Alive { get; set; }
    public string BridgeDir { get; set; } = "";
    public string HeartbeatPath { get; set; } = "";
    public DateTime? LastWriteTimeUtc { get; set; }
    public JsonElement? Heartbeat { get; set; }
    public string Message { get; set; } = "";
}

internal sealed class DwgDraftProgIdInfo
{
    public string ProgId { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Clsid and LocalServer32 are the Windows COM registry entries behind the ProgId;
    /// LocalServer32 holds the command line of the server executable.
    /// </summary>
    public string Clsid { get; set; } = "";
    public string LocalServer32 { get; set; } = "";
}

internal sealed class DwgDraftExtractionResult
{
    public bool Ok { get; set; }
    public bool Started { get; set; }
    public string Source { get; set; } = "";
    public string ProgId { get; set; } = "";
    public string DrawingPath { get; set; } = "";
    public string ExportDir { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    public int EntityCount { get; set; }
    /// <summary>
    /// Keys compare ignoring case, so "LINE" and "Line" share one entry.
    /// </summary>
    public Dictionary<string, int> TypeCounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<DwgDraftCategoryFile> CategoryFiles { get; set; } = new();
    public string Message { get; set; } = "";
}

internal sealed class DwgDraftManifest
{
    public bool Ok { get; set; }
    public string Schema { get; set; } = "";
    public string Source { get; set; } = "";
    public string ProgId { get; set; } = "";
    public string DrawingPath { get; set; } = "";
    public DateTime ExportedAtUtc { get; set; }
    public bool StartedAutoCad { get; set; }
    public int ModelSpaceCount { get; set; }
    public int PaperSpaceCount { get; set; }
    public int EntityCount { get; set; }
    public Dictionary<string, int> TypeCounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<DwgDraftCategoryFile> CategoryFiles { get; set; } = new();
}

internal sealed class DwgDraftLatestExtractionResult
{
    public bool Ok { get; set; }
    /// <summary>
    /// Found is separate from Ok; Manifest is a nullable JsonElement and stays null unless set.
    /// </summary>
    public bool Found { get; set; }
    public string ExportDir { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    public DateTime? LastWriteTimeUtc { get; set; }
    public List<DwgDraftCategoryFile> CategoryFiles { get; set; } = new();
    public JsonElement? Manifest { get; set; }
    public string Message { get; set; } = "";
}

internal sealed class DwgDraftCategoryExtractionResult
{
    public bool Ok { get; set; }
    public bool Found { get; set; }
    public string Category { get; set; } = "";
    public string ExportDir { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    public string CategoryPath { get; set; } = "";
    public DateTime? LastWriteTimeUtc { get; set; }
    public int ItemCount { get; set; }
    /// <summary>
    /// AvailableCategories lists category names beside the one asked for; Data is a nullable
    /// JsonElement.
    /// </summary>
    public List<string> AvailableCategories { get; set; } = new();
    public JsonElement? Data { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>
/// One category file of an extraction, as listed in its manifest.
/// </summary>
internal sealed class DwgDraftCategoryFile
{
    public string Category { get; set; } = "";
    public string File { get; set; } = "";
    /// <summary>
    /// ItemCount and Exists are kept per file, so a category listed in the manifest can still be
    /// flagged as absent on disk.
    /// </summary>
    public string FullPath { get; set; } = "";
    public int ItemCount { get; set; }
    public bool Exists { get; set; }
}

internal sealed class DwgDraftInstallation
{
    public bool Found { get; set; }
    /// <summary>
    /// DefaultProgId is a single string beside the full ProgIds list; AcadExeCandidates and Notes
    /// are plain text lists.
    /// </summary>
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
    /// <summary>
    /// Counts of model-space and paper-space entities are kept apart; TypeCounts ignores key case.
    /// </summary>
    public int ModelSpaceCount { get; set; }
    public int PaperSpaceCount { get; set; }
    public Dictionary<string, int> TypeCounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each row is a column map with nullable values, so rows in one list need not share keys.
    /// </summary>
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
