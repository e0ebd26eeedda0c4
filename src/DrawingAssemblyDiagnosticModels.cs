using System.Text.Json.Nodes;

internal sealed class DrawingAssemblyAnalysisRequest
{
    public string DwgPath { get; set; } = "";
    public string DrawingPath { get; set; } = "";
    public string WorkDir { get; set; } = "";
    public string StudentViewImage { get; set; } = "";
    public string OwnershipImage { get; set; } = "";
    public string DwgExtractionDir { get; set; } = "";
    public string MechanicalContextDir { get; set; } = "";
    public string ViewId { get; set; } = "";
    public string StudentDwgPath { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public string AiModel { get; set; } = "";
    public string AiTextModel { get; set; } = "";
}

internal sealed class DrawingAssemblyFullRunRequest
{
    public string StudentDwgPath { get; set; } = "";
    public string ModelPath { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public string MechanicalContextDir { get; set; } = "";
    public string AiModel { get; set; } = "";
    public string AiTextModel { get; set; } = "";
    public bool Visible { get; set; } = true;
    public int MaxEntities { get; set; } = 100000;
    /// <summary>
    /// This step is in millimetres, like the other Mm values. The two delays are in milliseconds.
    /// </summary>
    public double OwnershipStepMm { get; set; } = 2.0;
    public int HoverDelayMs { get; set; } = 30;
    public int ZoomFitDelayMs { get; set; } = 500;
}

internal sealed class DrawingPartFormatRunRequest
{
    public string DwgPath { get; set; } = "";
    public string DwgExtractionDir { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public bool Visible { get; set; } = true;
    public int MaxEntities { get; set; } = 100000;
}

internal sealed class DrawingToleranceContextRequest
{
    public string DwgExtractionDir { get; set; } = "";
    public string MechanicalContextDir { get; set; } = "";
    public string OwnershipContextDir { get; set; } = "";
}

/// <summary>
/// AnalyzeAsync sets Ok from the final judgement alone, and Stage names the outcome. ReportMarkdown
/// holds the report text in addition to ReportPath.
/// </summary>
internal sealed class DrawingAssemblyAnalysisResult
{
    public bool Ok { get; set; }
    public string Stage { get; set; } = "";
    public string Message { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public string ReportPath { get; set; } = "";
    public string ReportMarkdown { get; set; } = "";
    public List<DrawingAssemblyFormatIssue> FormatIssues { get; set; } = new();
    public string PipelineManifestPath { get; set; } = "";
    public string StudentDwgPath { get; set; } = "";
    public string ModelPath { get; set; } = "";
    public List<DrawingAssemblyArtifact> Artifacts { get; set; } = new();
}

/// <summary>
/// Schema and Scope mark which pipeline built the input. A part run uses
/// "agent4.drawing_part.view_input.v1" with scope "part_drawing_only" and leaves the image fields
/// empty.
/// </summary>
internal sealed class DrawingAssemblyViewInput
{
    public string Schema { get; set; } = "";
    public string Scope { get; set; } = "";
    public string ViewId { get; set; } = "";
    public string StudentViewImage { get; set; } = "";
    public string OwnershipImage { get; set; } = "";
    public string StudentDwgPath { get; set; } = "";
    public string WorkDir { get; set; } = "";
    public string DwgExtractionDir { get; set; } = "";
    public string MechanicalContextDir { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public string ProgId { get; set; } = "";
    public List<string> Notes { get; set; } = new();
}

internal sealed class DrawingAssemblyFormatIssue
{
    public string Id { get; set; } = "";
    public string LineClass { get; set; } = "";
    public string Label { get; set; } = "";
    public string ExpectedStyle { get; set; } = "";
    public string CurrentStyle { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Confidence { get; set; } = "";
    public DrawingViewBounds Bounds { get; set; }
    public string EvidenceImagePath { get; set; } = "";
    public string EvidenceImageUrl { get; set; } = "";
}

/// <summary>
/// AnalyzeAsync treats "ok" as the only success. It reads ReportPath back in every case, so the
/// path has to name an existing file.
/// </summary>
internal sealed class DrawingAssemblyFinalResult
{
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public string ReportPath { get; set; } = "";
}

internal sealed class DrawingAssemblyArtifact
{
    public string Name { get; set; } = "";
    public string FilePath { get; set; } = "";
    public bool Exists { get; set; }
    public long Length { get; set; }
    public DateTime? LastModified { get; set; }
}

internal sealed class DrawingAssemblyCommandResult
{
    public string StepLabel { get; set; } = "";
    public string ProjectPath { get; set; } = "";
    public List<string> Arguments { get; set; } = new();
    public int ExitCode { get; set; }
    public string StandardOutput { get; set; } = "";
    public string StandardError { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset CompletedAt { get; set; }
}

/// <summary>
/// Summary is copied as-is into the roughness context as drawing_ownership_source. Samples are the
/// points that annotation positions are measured against.
/// </summary>
internal sealed record DrawingOwnershipData(JsonObject Summary, List<DrawingOwnershipSample> Samples);

/// <summary>
/// XMm and YMm must lie in the same drawing space as the annotation reference points, because plain
/// Euclidean distance is taken between them.
/// </summary>
internal sealed record DrawingOwnershipSample(string ComponentName, string EntityComponent, double XMm, double YMm);

/// <summary>
/// PenaltyMm is added to the raw distance only for ranking and confidence. It is 5 for
/// text_position and bbox_center and 0 for geometric points.
/// </summary>
internal sealed record DrawingReferencePoint(string Kind, double XMm, double YMm, double PenaltyMm);

internal sealed record DrawingViewRegion(string Id, string Kind, string Label, DrawingViewBounds Bounds);

/// <summary>
/// Two parallel lines on either side of a common axis: Spacing is their normal distance,
/// AxisOffset the normal offset of the axis between them, T0..T1 their overlap along it.
/// </summary>
internal sealed record ThreadLinePair(DwgLineUse LineA, DwgLineUse LineB, double AngleDeg, double Spacing, double AxisOffset, double T0, double T1);

internal sealed record KnowledgeHit(string File, int Score, string Text);
