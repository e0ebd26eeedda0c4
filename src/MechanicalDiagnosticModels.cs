/*
 * Request, result and progress types for the mechanical diagnosis pipeline, plus the JSON options
 * its files are written with. As the types nest, a run takes a model path and an output directory,
 * records the external command and the artifacts it produced, and splits the model into local
 * units. It then retrieves rule candidates for each unit from rule packages and turns the selected
 * candidates into retrieved and final issues with evidence images. A job status object carries
 * progress and the final result. Only MechanicalArtifact.From and
 * MechanicalDiagnosisUnitProgress.From hold logic.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

/// <summary>
/// Snake_case applies to property names and, on write only, to dictionary keys, so a ScoreBreakdown
/// key "HoleDepth" is written as hole_depth and read back as written. Relaxed escaping leaves
/// non-ASCII text and characters such as &lt; and &amp; unescaped.
/// </summary>
internal static class MechanicalJsonOptions
{
    /// <summary>
    /// Files of the mechanical diagnostics: snake_case, indented, CJK written as characters.
    /// </summary>
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}

internal sealed class MechanicalEvidenceRequest
{
    /// <summary>
    /// Model and output paths are nullable here, unlike the string fields of the result types,
    /// which default to empty.
    /// </summary>
    public string? ModelPath { get; set; }
    public string? OutputDir { get; set; }
}

internal sealed class MechanicalBridgeRequest
{
    public string? ModelPath { get; set; }
    public string? OutputDir { get; set; }
    public string? Model { get; set; }
    /// <summary>
    /// NoAi exists only on the bridge request; the AI request adds MaxRulesPerUnit instead.
    /// </summary>
    public bool NoAi { get; set; }
    public bool Deep { get; set; }
    /// <summary>
    /// Integer limits here default to 0 when not set.
    /// </summary>
    public int MaxIterations { get; set; }
    public string ProductDescription { get; set; } = "";
    public string PartFunctionProfile { get; set; } = "";
    public string PurchasedComponentHints { get; set; } = "";
}

internal sealed class MechanicalAiDiagnosisRequest
{
    public string? ModelPath { get; set; }
    public string? OutputDir { get; set; }
    public string? Model { get; set; }
    public bool Deep { get; set; }
    public int MaxIterations { get; set; }
    public int MaxRulesPerUnit { get; set; }
    public string ProductDescription { get; set; } = "";
    public string PartFunctionProfile { get; set; } = "";
    public string PurchasedComponentHints { get; set; } = "";
}

internal sealed class MechanicalExistingDiagnosisRequest
{
    public string? OutputDir { get; set; }
    public string? Model { get; set; }
    public int MaxRulesPerUnit { get; set; }
}

internal sealed class MechanicalRetrievalOnlyRequest
{
    public string? OutputDir { get; set; }
    /// <summary>
    /// ComponentIds starts empty; MechanicalRetrievalOnlyResult has a list of the same name.
    /// </summary>
    public List<string> ComponentIds { get; set; } = new();
    public int MaxRulesPerUnit { get; set; }
}

internal sealed class MechanicalRetrievalOnlyResult
{
    /// <summary>
    /// Ok sits beside ContractIssues, a list of text issues; ReportPath and ReportMarkdown hold the
    /// report as a path and as text.
    /// </summary>
    public bool Ok { get; set; }
    public string OutputDir { get; set; } = "";
    public List<string> ComponentIds { get; set; } = new();
    public List<string> ContractIssues { get; set; } = new();
    public string ReportPath { get; set; } = "";
    public string ReportMarkdown { get; set; } = "";
    public MechanicalKnowledgeRetrievalResult Retrieval { get; set; } = new();
    public List<MechanicalArtifact> Artifacts { get; set; } = new();
}

internal sealed class MechanicalCommandResult
{
    public string ProjectPath { get; set; } = "";
    public List<string> Arguments { get; set; } = new();
    public int ExitCode { get; set; }
    public string StandardOutput { get; set; } = "";
    public string StandardError { get; set; } = "";
    /// <summary>
    /// Start and completion times are DateTimeOffset values, so each stamp keeps its offset.
    /// </summary>
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset CompletedAt { get; set; }
}

internal sealed class MechanicalArtifact
{
    public string RelativePath { get; set; } = "";
    public string FullPath { get; set; } = "";
    public bool Exists { get; set; }

    public static MechanicalArtifact From(string outputDir, string relativePath)
    {
        // Forward slashes in relativePath become the platform separator before combining, and
        // GetFullPath resolves any ".."; a rooted relativePath replaces outputDir, as Path.Combine
        // does. For example, outputDir out with reports/final.md gives the absolute path of
        // out/reports/final.md.
        var fullPath = Path.GetFullPath(Path.Combine(outputDir, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // Exists is tested once, here; it is not refreshed if the file appears or disappears
        // later.
        return new MechanicalArtifact { RelativePath = relativePath, FullPath = fullPath, Exists = File.Exists(fullPath) };
    }
}

internal sealed class MechanicalDiagnosticRunResult
{
    public bool Ok { get; set; }
    public string Stage { get; set; } = "";
    public string ModelPath { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public string NextHint { get; set; } = "";
    public MechanicalCommandResult Command { get; set; } = new();
    public List<MechanicalArtifact> Artifacts { get; set; } = new();
}

internal sealed class MechanicalEvidenceImage
{
    public string Name { get; set; } = "";
    /// <summary>
    /// An image has both a Url and a FilePath with its ContentType; MechanicalEvidenceImageFile
    /// holds just the latter pair.
    /// </summary>
    public string Url { get; set; } = "";
    public string ImageKind { get; set; } = "";
    public string EvidenceFamily { get; set; } = "";
    public string EvidencePurpose { get; set; } = "";
    public string PositionVisibility { get; set; } = "";
    public string SourceUnitKey { get; set; } = "";
    public string SourceLocalId { get; set; } = "";
    public string SourceAnchorId { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string ContentType { get; set; } = "";
    public List<string> BindingRefs { get; set; } = new();
}

internal sealed class MechanicalEvidenceImageFile
{
    public string FilePath { get; set; } = "";
    public string ContentType { get; set; } = "";
}

internal sealed class MechanicalLocalUnit
{
    public string UnitKey { get; set; } = "";
    public string ComponentId { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string LocalId { get; set; } = "";
    /// <summary>
    /// DedupKey reappears on MechanicalRetrievedUnit together with the unit's identity fields.
    /// </summary>
    public string DedupKey { get; set; } = "";
    public string DiagnosticStage { get; set; } = "";
    public string KnowledgeScope { get; set; } = "";
    public string AnchorType { get; set; } = "";
    public string AnchorId { get; set; } = "";
    /// <summary>
    /// PrimaryView also appears on rule search documents and on rule candidates.
    /// </summary>
    public string PrimaryView { get; set; } = "";
    public List<string> SecondaryViews { get; set; } = new();
    public string RetrievalSentence { get; set; } = "";
    /// <summary>
    /// JsonElement fields are non-nullable structs: when unset they hold default, whose ValueKind
    /// is Undefined and whose other members throw InvalidOperationException.
    /// </summary>
    public JsonElement RetrievalChain { get; set; }
    public List<string> InspectionCardRefs { get; set; } = new();
    public List<string> RetrievalSemanticRoles { get; set; } = new();
    public List<string> InferredFunctions { get; set; } = new();
    public List<string> RetrievalFactTags { get; set; } = new();
    public List<string> RetrievalRelations { get; set; } = new();
    public List<string> ImageEvidenceNames { get; set; } = new();
    public string InferredAttributesText { get; set; } = "";
    public string NormalizedMeasurementsText { get; set; } = "";
    public string PatternType { get; set; } = "";
    public JsonElement FactBundle { get; set; }
}

/// <summary>
/// Holds one rule as searchable text: Item and Detail keep the raw JSON, while Terms and TermCounts
/// hold its tokens and their frequencies, counted ignoring case.
/// </summary>
internal sealed class MechanicalRuleSearchDocument
{
    public JsonElement Item { get; set; }
    public JsonElement Detail { get; set; }
    public string RuleId { get; set; } = "";
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public string PrimaryView { get; set; } = "";
    public List<string> SecondaryViews { get; set; } = new();
    public List<string> RequiredModelFacts { get; set; } = new();
    public string RuleRetrievalSentence { get; set; } = "";
    public string RetrievalText { get; set; } = "";
    public List<string> Terms { get; set; } = new();
    public Dictionary<string, int> TermCounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// DocumentCount, AverageDocumentLength and per-term InverseDocumentFrequency are the corpus
/// statistics that BM25 scoring needs; term keys ignore case, like TermCounts.
/// </summary>
internal sealed class MechanicalBm25Corpus
{
    public int DocumentCount { get; set; }
    public double AverageDocumentLength { get; set; }
    public Dictionary<string, double> InverseDocumentFrequency { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

internal sealed class MechanicalRulePackage
{
    /// <summary>
    /// Scope, IndexPath and StorePath say where a package's rules come from; Items and Rules hold
    /// raw JSON entries.
    /// </summary>
    public string Scope { get; set; } = "";
    public string IndexPath { get; set; } = "";
    public string StorePath { get; set; } = "";
    public List<JsonElement> Items { get; set; } = new();
    public List<JsonElement> Rules { get; set; } = new();
}

internal sealed class MechanicalRuleCandidate
{
    public string RuleId { get; set; } = "";
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public string PrimaryView { get; set; } = "";
    public string RuleRetrievalSentence { get; set; } = "";
    /// <summary>
    /// Score is an integer with an integer breakdown by key beside it; ViewMatched,
    /// SelectedForJudgement and SelectionReason record how the candidate fared.
    /// </summary>
    public int Score { get; set; }
    public Dictionary<string, int> ScoreBreakdown { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool ViewMatched { get; set; }
    public bool SelectedForJudgement { get; set; }
    public string SelectionReason { get; set; } = "";
    public JsonElement IndexEntry { get; set; }
    public JsonElement RuleDetail { get; set; }
}

/// <summary>
/// Thresholds and limits here are plain integers, 0 unless set; each MechanicalRetrievedUnit starts
/// with its own instance.
/// </summary>
internal sealed class MechanicalRetrievalSelectionPolicy
{
    public int WideCandidateLimit { get; set; }
    public int JudgementScoreThreshold { get; set; }
    public int ConditionalScoreThreshold { get; set; }
    public int ConditionalEvidenceThreshold { get; set; }
    public int InspectionCardLookupThreshold { get; set; }
    public int MaxJudgementCandidates { get; set; }
}

internal sealed class MechanicalRetrievedUnit
{
    public string UnitKey { get; set; } = "";
    public string ComponentId { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string LocalId { get; set; } = "";
    public string DedupKey { get; set; } = "";
    public string DiagnosticStage { get; set; } = "";
    public string KnowledgeScope { get; set; } = "";
    public string RetrievalSentence { get; set; } = "";
    public string AnchorType { get; set; } = "";
    public string AnchorId { get; set; } = "";
    public string PrimaryView { get; set; } = "";
    public string PatternType { get; set; } = "";
    public List<string> InspectionCardRefs { get; set; } = new();
    public List<string> ImageEvidenceNames { get; set; } = new();
    public JsonElement FactBundle { get; set; }
    /// <summary>
    /// Candidates and RerankedCandidates are separate lists, so the order before reranking and the
    /// order after it can both be kept.
    /// </summary>
    public List<MechanicalRuleCandidate> Candidates { get; set; } = new();
    public List<MechanicalRuleCandidate> RerankedCandidates { get; set; } = new();
    public MechanicalRetrievalSelectionPolicy RetrievalSelectionPolicy { get; set; } = new();
}

internal sealed class MechanicalKnowledgeRetrievalResult
{
    public string Schema { get; set; } = "";
    public string KnowledgeScope { get; set; } = "";
    public string IndexPath { get; set; } = "";
    public string StorePath { get; set; } = "";
    public List<MechanicalRetrievedUnit> Units { get; set; } = new();
}

internal sealed class MechanicalRetrievedIssue
{
    public string UnitKey { get; set; } = "";
    public string ComponentId { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string LocalId { get; set; } = "";
    public string RetrievalSentence { get; set; } = "";
    public string AnchorType { get; set; } = "";
    public string AnchorId { get; set; } = "";
    public string PatternType { get; set; } = "";
    public string RuleId { get; set; } = "";
    public string RuleTitle { get; set; } = "";
    public string PrimaryView { get; set; } = "";
    /// <summary>
    /// Score is an integer, as on MechanicalRuleCandidate; EvidenceImages holds full image records
    /// beside their names.
    /// </summary>
    public int Score { get; set; }
    public List<string> ImageEvidenceNames { get; set; } = new();
    public List<MechanicalEvidenceImage> EvidenceImages { get; set; } = new();
}

internal sealed class MechanicalFinalIssue
{
    public string Judgement { get; set; } = "";
    public string RuleId { get; set; } = "";
    public string RuleTitle { get; set; } = "";
    public string Location { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Suggestion { get; set; } = "";
    public string ReportBlockMarkdown { get; set; } = "";
    /// <summary>
    /// RelatedUnitKeys and RelatedAnchorIds let one final issue point at several units and anchors.
    /// </summary>
    public List<string> RelatedUnitKeys { get; set; } = new();
    public List<string> RelatedAnchorIds { get; set; } = new();
    public List<MechanicalEvidenceImage> EvidenceImages { get; set; } = new();
}

internal sealed class MechanicalFinalJudgeResult
{
    /// <summary>
    /// Status and Message are free strings; the two paths lead to the final report and to the raw
    /// response.
    /// </summary>
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public string FinalReportPath { get; set; } = "";
    public string RawResponsePath { get; set; } = "";
}

internal sealed class MechanicalAiDiagnosisResult
{
    public bool Ok { get; set; }
    public string ModelPath { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public MechanicalDiagnosticRunResult? Bridge { get; set; }
    public string SemanticGraphPath { get; set; } = "";
    public string RetrievalPath { get; set; } = "";
    public string FinalReportPath { get; set; } = "";
    public string FinalResponsePath { get; set; } = "";
    public string FinalStatus { get; set; } = "";
    public string FinalMessage { get; set; } = "";
    public string FinalReportMarkdown { get; set; } = "";
    /// <summary>
    /// RetrievedCandidateCount is an integer kept separately from the RetrievedIssues list.
    /// </summary>
    public int RetrievedCandidateCount { get; set; }
    public List<MechanicalRetrievedIssue> RetrievedIssues { get; set; } = new();
    public List<MechanicalFinalIssue> FinalIssues { get; set; } = new();
    public List<MechanicalArtifact> Artifacts { get; set; } = new();
}

internal sealed class MechanicalDiagnosisUnitProgress
{
    public string UnitKey { get; set; } = "";
    public string ComponentId { get; set; } = "";
    public string AnchorId { get; set; } = "";
    public string DisplayName { get; set; } = "";

    public static MechanicalDiagnosisUnitProgress From(MechanicalRetrievedUnit unit)
    {
        // The name is the first non-blank of InstanceName, ComponentId and UnitKey, or "" if all
        // are blank; a non-blank AnchorId is then appended. ComponentId shaft-1 with anchor hole-2
        // and no instance gives "shaft-1 / hole-2", and with every name blank and anchor a the
        // result is " / a".
        var name = new[] { unit.InstanceName, unit.ComponentId, unit.UnitKey }.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
        return new MechanicalDiagnosisUnitProgress
        {
            UnitKey = unit.UnitKey,
            ComponentId = unit.ComponentId,
            AnchorId = unit.AnchorId,
            DisplayName = string.IsNullOrWhiteSpace(unit.AnchorId) ? name : $"{name} / {unit.AnchorId}"
        };
    }
}

internal sealed class MechanicalSubgraphComponentProgress
{
    /// <summary>
    /// Counts of features, faces, contacts, mates and images describe the current component;
    /// AdjacentComponentIds starts empty.
    /// </summary>
    public int TotalComponents { get; set; }
    public int ProcessedComponents { get; set; }
    public int CurrentIndex { get; set; }
    public int Iteration { get; set; }
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public string ComponentId { get; set; } = "";
    public string InstanceName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string EvidencePath { get; set; } = "";
    public int FeatureCount { get; set; }
    public int FaceCount { get; set; }
    public int ContactCount { get; set; }
    public int MateCount { get; set; }
    public int ImageCount { get; set; }
    public List<string> AdjacentComponentIds { get; set; } = new();
}

/// <summary>
/// One background diagnosis: Status goes queued → running → completed or failed, with the result
/// or the error; Phase and Message follow the pipeline.
/// </summary>
internal sealed class MechanicalDiagnosisJobStatus
{
    public string JobId { get; set; } = "";
    public string Status { get; set; } = "";
    public string Phase { get; set; } = "";
    public string Message { get; set; } = "";
    public string OutputDir { get; set; } = "";
    /// <summary>
    /// UpdatedAt is a DateTimeOffset, like the command timestamps.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; set; }
    public MechanicalDiagnosticRunResult? Bridge { get; set; }
    /// <summary>
    /// Unit counters and subgraph-component counters are kept apart, each with its own current-item
    /// record that stays null until set.
    /// </summary>
    public int TotalUnits { get; set; }
    public int ProcessedUnits { get; set; }
    public int RetrievedCandidateCount { get; set; }
    public List<MechanicalRetrievedIssue> RetrievedIssues { get; set; } = new();
    public MechanicalDiagnosisUnitProgress? CurrentUnit { get; set; }
    public int TotalSubgraphComponents { get; set; }
    public int ProcessedSubgraphComponents { get; set; }
    public MechanicalSubgraphComponentProgress? CurrentSubgraphComponent { get; set; }
    public MechanicalAiDiagnosisResult? Result { get; set; }
    public string Error { get; set; } = "";
}
