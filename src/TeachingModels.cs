/*
 * Plain data types shared by the teaching flow: standard answers and their steps, lesson steps,
 * per-step comparison results, grade reports, introduction and highlight data, and request bodies.
 * They carry no behaviour of their own. SessionStore and SkillFlow fill them in and read them.
 */
using System.Text.Json;

/// <summary>
/// One standard part: its modeling steps in order, read from the file that SourcePath names.
/// </summary>
internal sealed class StandardAnswer
{
    public string StandardId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Kind { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public List<SkillStep> Steps { get; set; } = new();
}

/// <summary>
/// One modeling step; argument values are plain CLR values (double, string, bool, List&lt;object&gt;).
/// </summary>
internal sealed class SkillStep
{
    public string Skill { get; set; } = "";
    public string Name { get; set; } = "";
    public string SourceFeature { get; set; } = "";
    /// <summary>
    /// Nested JSON objects arrive as Dictionary&lt;string, object?&gt;, and every number is a
    /// double, so an integer argument has to be read as a double, not cast to int.
    /// </summary>
    public Dictionary<string, object?> Arguments { get; set; } = new();
}

internal sealed class LessonStep
{
    public int Order { get; set; }
    public string Title { get; set; } = "";
    public string VoiceText { get; set; } = "";
    /// <summary>
    /// The step that observations are compared against while this lesson step is current.
    /// </summary>
    public SkillStep Expected { get; set; } = new();
}

internal sealed class StepCompareResult
{
    /// <summary>
    /// Record advances the session only when Ok is true. In the live-document check, Ok means no
    /// message was added.
    /// </summary>
    public bool Ok { get; set; }
    /// <summary>
    /// The zero-based lesson index the result was made for. AcceptCurrentStepFromLiveState compares
    /// it with the current index to drop results that have gone stale.
    /// </summary>
    public int StepIndex { get; set; }
    public SkillStep? Expected { get; set; }
    /// <summary>
    /// Appended to the session's observed steps when the result is recorded; when null, nothing is
    /// appended there.
    /// </summary>
    public SkillStep? Actual { get; set; }
    public List<string> Messages { get; set; } = new();
}

internal sealed class GradeReport
{
    public double Score { get; set; }
    public bool Passed { get; set; }
    /// <summary>
    /// SubmitTest stores this list as the session's Reports.
    /// </summary>
    public List<StepCompareResult> Steps { get; set; } = new();
}

internal sealed class HighlightTarget
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Role { get; set; } = "";
    public string Label { get; set; } = "";
    public string SurfaceType { get; set; } = "";
    public string RawSurfaceType { get; set; } = "";
    public string SourceFeature { get; set; } = "";
    public string HighlightStatus { get; set; } = "";
    public string Description { get; set; } = "";
    public double? RadiusMm { get; set; }
    public double? DiameterMm { get; set; }
    public double? AreaMm2 { get; set; }
    /// <summary>
    /// Where the name says mm the values are in millimetres. The lengths of these lists are not
    /// fixed by this type.
    /// </summary>
    public List<double> CenterMm { get; set; } = new();
    public List<double> Axis { get; set; } = new();
    public List<double> Normal { get; set; } = new();
    public List<double> BBoxMm { get; set; } = new();
}

internal sealed class TeachingIntroduction
{
    public string StandardId { get; set; } = "";
    public string Title { get; set; } = "";
    public string StandardPartPath { get; set; } = "";
    public string VoiceText { get; set; } = "";
    public string Overview { get; set; } = "";
    public string ReducerPosition { get; set; } = "";
    public string FunctionalRole { get; set; } = "";
    public string KeyFeatures { get; set; } = "";
    public string ModelingFocus { get; set; } = "";
    public List<string> SourceNotes { get; set; } = new();
    public List<string> KnowledgeSnippets { get; set; } = new();
    public List<HighlightTarget> HighlightTargets { get; set; } = new();
    public KnowledgeCoverage KnowledgeCoverage { get; set; } = new();
}

internal sealed class KnowledgeCoverage
{
    public bool HasStandardPart { get; set; }
    public bool HasFrameworkCategory { get; set; }
    public bool HasFunctionalFaces { get; set; }
    public int FunctionalFaceCount { get; set; }
    public string HighlightSupport { get; set; } = "";
    public List<string> MissingItems { get; set; } = new();
}

internal sealed class StartSessionRequest
{
    public string StandardId { get; set; } = "";
}

/// <summary>
/// Steps stay raw JSON, so SkillFlow reads them with the client's own keys.
/// </summary>
internal sealed class ObservationRequest
{
    public List<JsonElement>? Steps { get; set; }
}

internal sealed class AuditPartRequest
{
    public string PartPath { get; set; } = "";
}

internal sealed class SubmitTestRequest
{
    /// <summary>
    /// Both the part path and the steps are optional here, and this type does not say which one a
    /// test submission uses.
    /// </summary>
    public string? PartPath { get; set; }
    public List<JsonElement>? Steps { get; set; }
}
