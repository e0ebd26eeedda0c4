/*
 * Retrieves and ranks inspection rules for local units of a mechanical model and writes the
 * matched pairs out for rule judgement. ReadLocalSemanticUnits turns a semantic graph into
 * deduplicated units, each with a retrieval sentence and the rule ids it references.
 * BuildRuleSearchDocument and BuildBm25Corpus turn rule index entries into tokenized documents
 * with shared inverse document frequencies. ScoreRuleCandidate then adds a capped BM25 score to
 * structure, intent and inspection-card bonuses for each unit and rule pair.
 * WriteRuleJudgementInputs serializes the scored candidates together with each unit's facts and
 * image names into one JSON file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

internal sealed partial class MechanicalDiagnosticService
{
    /// <summary>
    /// Writes one JSON row per unit and candidate pair, so a unit with no candidates contributes no
    /// rows. Each row repeats the unit's fields beside the rule's fields, which keeps every row
    /// readable on its own. The file is overwritten on each call.
    /// </summary>
    private static void WriteRuleJudgementInputs(
        string outputDir,
        MechanicalKnowledgeRetrievalResult retrieval,
        IReadOnlyDictionary<string, List<MechanicalEvidenceImage>> evidenceImagesByUnit)
    {
        // Does nothing if the directory already exists, so repeated runs into the same folder
        // work.
        Directory.CreateDirectory(outputDir);
        var unitsPayload = retrieval.Units
            .SelectMany(unit =>
            {
                // A unit missing from the image map leaves evidenceImages null, and the next line
                // turns that into an empty list rather than null in the JSON.
                evidenceImagesByUnit.TryGetValue(unit.UnitKey, out var evidenceImages);
                var imageNames = evidenceImages?.Select(image => image.Name).ToList() ?? new List<string>();
                // The verification fields are read from each candidate's rule detail, and read as
                // empty values when that detail has no verification_rule object.
                return unit.Candidates.Select(candidate => new
                {
                    unit_key = unit.UnitKey,
                    component_id = unit.ComponentId,
                    instance_name = unit.InstanceName,
                    local_id = unit.LocalId,
                    diagnostic_stage = unit.DiagnosticStage,
                    knowledge_scope = unit.KnowledgeScope,
                    retrieval_sentence = unit.RetrievalSentence,
                    anchor_type = unit.AnchorType,
                    anchor_id = unit.AnchorId,
                    primary_view = unit.PrimaryView,
                    pattern_type = unit.PatternType,
                    retrieved_rag_rule_ids = unit.InspectionCardRefs,
                    rule_id = candidate.RuleId,
                    rule_title = candidate.Title,
                    rule_retrieval_sentence = candidate.RuleRetrievalSentence,
                    rule_score = candidate.Score,
                    rule_score_breakdown = candidate.ScoreBreakdown,
                    selection_reason = candidate.SelectionReason,
                    rule_verification = new
                    {
                        required_model_facts = ReadRuleRequiredModelFacts(candidate.RuleDetail),
                        bad_if = ReadRuleVerificationString(candidate.RuleDetail, "bad_if"),
                        good_if = ReadRuleVerificationString(candidate.RuleDetail, "good_if"),
                        unknown_if = ReadRuleVerificationArray(candidate.RuleDetail, "unknown_if"),
                    },
                    evidence = new
                    {
                        fact_bundle = unit.FactBundle,
                        image_evidence_names = unit.ImageEvidenceNames,
                        selected_image_names = imageNames,
                        instruction = new[]
                        {
                            "fact_bundle",
                            "B-rep geometry and measurements already present in the local subgraph fact bundle",
                            "contact relations already present in the local subgraph fact bundle",
                            "SolidWorks mate relations already present in the local subgraph fact bundle",
                            "attached evidence images",
                            "AI semantic inference for process role or function facts that cannot be directly extracted",
                        }
                    }
                });
            })
            .ToList();
        // The schema version string lets consumers recognise the layout of the rows in units.
        var payload = new
        {
            schema_version = "mechanical_rule_judgement_inputs_v1",
            knowledge_scope = retrieval.KnowledgeScope,
            units = unitsPayload,
        };
        // Written as UTF-8 without a byte order mark; the false argument suppresses the BOM that a
        // default UTF8Encoding would emit.
        File.WriteAllText(
            Path.Combine(outputDir, "rule_judgement_inputs.json"),
            JsonSerializer.Serialize(payload, MechanicalJsonOptions.Default),
            new UTF8Encoding(false));
    }

    /// <summary>
    /// Returns an empty string when the rule detail is not an object or has no verification_rule
    /// object, so callers never need to check for null.
    /// </summary>
    private static string ReadRuleVerificationString(JsonElement ruleDetail, string property)
    {
        if (ruleDetail.ValueKind != JsonValueKind.Object ||
            !ruleDetail.TryGetProperty("verification_rule", out var verification) ||
            verification.ValueKind != JsonValueKind.Object)
            return "";
        return ReadString(verification, property);
    }

    /// <summary>
    /// Same guards as ReadRuleVerificationString, but an absent value yields a new empty list.
    /// </summary>
    private static List<string> ReadRuleVerificationArray(JsonElement ruleDetail, string property)
    {
        if (ruleDetail.ValueKind != JsonValueKind.Object ||
            !ruleDetail.TryGetProperty("verification_rule", out var verification) ||
            verification.ValueKind != JsonValueKind.Object)
            return new List<string>();
        return ReadStringArray(verification, property);
    }

    /// <summary>
    /// Prefers the local_semantic_units array. The local_subgraphs array is read only when that
    /// first source produced no items, so an empty local_semantic_units array also falls back. The
    /// two sources never mix in one result.
    /// </summary>
    private static List<MechanicalLocalUnit> ReadLocalSemanticUnits(JsonElement semanticGraph)
    {
        var units = new List<MechanicalLocalUnit>();
        // Set inside the loop rather than on finding the property, which is what makes an empty
        // array count as having no units.
        var hasSemanticUnits = false;
        if (semanticGraph.TryGetProperty("local_semantic_units", out var source) &&
            source.ValueKind == JsonValueKind.Array)
        {
            // Elements that are cloned below are copied with JsonElement.Clone, so they stay
            // usable after the parent JsonDocument is disposed.
            foreach (var item in source.EnumerateArray())
            {
                hasSemanticUnits = true;
                var componentId = ExtractComponentId(item);
                var instanceName = ExtractInstanceName(item);
                // The retrieval sentence falls back in order: the explicit sentence, then the
                // keywords joined by spaces, then text built from the item. Semantic roles are
                // taken from two properties and concatenated without removing duplicates.
                units.Add(new MechanicalLocalUnit
                {
                    ComponentId = componentId,
                    InstanceName = instanceName,
                    LocalId = FirstNonEmpty(ReadString(item, "local_id"), ReadString(item, "id")),
                    DedupKey = ReadString(item, "dedup_key"),
                    DiagnosticStage = NormalizeDiagnosticStage(
                        ReadString(item, "diagnostic_stage"),
                        ReadString(item, "anchor_type")),
                    KnowledgeScope = NormalizeKnowledgeScope(
                        ReadString(item, "knowledge_scope"),
                        ReadString(item, "anchor_type")),
                    AnchorType = NormalizeAnchorType(ReadString(item, "anchor_type")),
                    AnchorId = ReadString(item, "anchor_id"),
                    PrimaryView = FirstNonEmpty(ReadString(item, "primary_view"), InferPrimaryView(ReadString(item, "pattern_type"))),
                    SecondaryViews = ReadStringArray(item, "secondary_views"),
                    RetrievalSentence = FirstNonEmpty(
                        ReadString(item, "retrieval_sentence"),
                        string.Join(" ", ReadStringArray(item, "retrieval_keywords")),
                        BuildLocalUnitSearchText(item)),
                    RetrievalChain = item.TryGetProperty("retrieval_chain", out var chain) ? chain.Clone() : default,
                    InspectionCardRefs = ReadInspectionCardRefs(item),
                    RetrievalSemanticRoles = ReadStringArray(item, "retrieval_semantic_roles")
                        .Concat(ReadStringArray(item, "semantic_roles"))
                        .ToList(),
                    InferredFunctions = ReadStringArray(item, "inferred_functions"),
                    RetrievalFactTags = ReadStringArray(item, "retrieval_fact_tags"),
                    RetrievalRelations = ReadStringArray(item, "retrieval_relations"),
                    ImageEvidenceNames = ReadStringArray(item, "image_evidence_names"),
                    InferredAttributesText = ExtractObjectPropertyText(item, "inferred_attributes"),
                    NormalizedMeasurementsText = ExtractObjectPropertyText(item, "normalized_measurements"),
                    PatternType = ReadString(item, "pattern_type"),
                    FactBundle = item.TryGetProperty("fact_bundle", out var factBundle) ? factBundle.Clone() : default
                });
            }
        }

        // Subgraph items carry no dedup_key or retrieval_chain, and the whole item is cloned as
        // the fact bundle instead of a nested fact_bundle property.
        if (!hasSemanticUnits && semanticGraph.TryGetProperty("local_subgraphs", out var subgraphs) &&
            subgraphs.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in subgraphs.EnumerateArray())
            {
                // Adds the evidence property as a second fallback, which the semantic-unit path
                // does not use.
                var baseSentence = FirstNonEmpty(
                    ReadString(item, "retrieval_sentence"),
                    ReadString(item, "evidence"),
                    string.Join(" ", ReadStringArray(item, "retrieval_keywords")),
                    BuildLocalUnitSearchText(item));
                var patternType = ReadString(item, "pattern_type");
                var componentId = ExtractComponentId(item);
                var instanceName = ExtractInstanceName(item);
                units.Add(new MechanicalLocalUnit
                {
                    ComponentId = componentId,
                    InstanceName = instanceName,
                    LocalId = FirstNonEmpty(ReadString(item, "local_id"), ReadString(item, "id")),
                    DiagnosticStage = NormalizeDiagnosticStage(
                        ReadString(item, "diagnostic_stage"),
                        ReadString(item, "anchor_type")),
                    KnowledgeScope = NormalizeKnowledgeScope(
                        ReadString(item, "knowledge_scope"),
                        ReadString(item, "anchor_type")),
                    AnchorType = NormalizeAnchorType(ReadString(item, "anchor_type")),
                    AnchorId = ReadString(item, "anchor_id"),
                    PrimaryView = FirstNonEmpty(ReadString(item, "primary_view"), InferPrimaryView(patternType)),
                    SecondaryViews = ReadStringArray(item, "secondary_views"),
                    RetrievalSentence = baseSentence,
                    InspectionCardRefs = ReadInspectionCardRefs(item),
                    RetrievalSemanticRoles = ReadStringArray(item, "roles"),
                    InferredFunctions = ReadStringArray(item, "inferred_functions"),
                    RetrievalFactTags = ReadStringArray(item, "retrieval_fact_tags"),
                    RetrievalRelations = ReadStringArray(item, "retrieval_relations"),
                    ImageEvidenceNames = ReadStringArray(item, "image_evidence_names"),
                    InferredAttributesText = ExtractObjectPropertyText(item, "inferred_attributes"),
                    NormalizedMeasurementsText = ExtractObjectPropertyText(item, "normalized_measurements"),
                    PatternType = patternType,
                    FactBundle = item.Clone()
                });
            }
        }

        // Units with neither a retrieval sentence nor a pattern type have nothing to match rules
        // against, so they are dropped before deduplication. A unit without any id is keyed by
        // its content.
        return units
            .Where(unit => !string.IsNullOrWhiteSpace(unit.RetrievalSentence) || !string.IsNullOrWhiteSpace(unit.PatternType))
            .GroupBy(unit => FirstNonEmpty(unit.ComponentId, unit.LocalId, unit.DedupKey, unit.AnchorId) == ""
                ? $"{unit.PrimaryView}|{unit.PatternType}|{CleanKnowledgeText(unit.RetrievalSentence)}"
                : BuildUnitKey(unit.ComponentId, unit.LocalId, unit.DedupKey, unit.AnchorId), StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // GroupBy keeps encounter order, so the earliest unit in the source array wins and
                // later duplicates are discarded. Only the kept unit gets a UnitKey assigned here.
                var first = group.First();
                first.UnitKey = BuildUnitKey(first.ComponentId, first.LocalId, first.DedupKey, first.AnchorId);
                return first;
            })
            .ToList();
    }

    /// <summary>
    /// Gathers referenced rule ids from four property names, both on the item and inside its
    /// fact_bundle object. Ids differing only in case collapse to the first spelling seen. The
    /// result is sorted case-insensitively, so the output order does not depend on property order.
    /// </summary>
    private static List<string> ReadInspectionCardRefs(JsonElement element)
    {
        var refs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddRefs(element, "inspection_card_refs", refs);
        AddRefs(element, "inspection_card_rule_ids", refs);
        AddRefs(element, "candidate_rule_ids", refs);
        AddRefs(element, "checked_rule_ids", refs);
        if (element.TryGetProperty("fact_bundle", out var factBundle) && factBundle.ValueKind == JsonValueKind.Object)
        {
            AddRefs(factBundle, "inspection_card_refs", refs);
            AddRefs(factBundle, "inspection_card_rule_ids", refs);
            AddRefs(factBundle, "candidate_rule_ids", refs);
            AddRefs(factBundle, "checked_rule_ids", refs);
        }
        // AddRuleRef has already filtered with IsRefinedRuleId, so this second filter removes
        // nothing extra.
        return refs.Where(IsRefinedRuleId).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Recognised stages pass through trimmed and lower-cased; for example " Single_Part_Check "
    /// becomes "single_part_check". Any other value, including empty, is chosen by whether the
    /// anchor type marks a functional group.
    /// </summary>
    private static string NormalizeDiagnosticStage(string value, string anchorType)
    {
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized is "single_part_check" or "functional_group_check" or "group_internal_part_check")
            return normalized;
        return IsFunctionalGroupKnowledgeUnit(anchorType) ? "functional_group_check" : "group_internal_part_check";
    }

    /// <summary>
    /// Works like NormalizeDiagnosticStage: a functional-group anchor gives assembly_knowledge and
    /// anything else gives part_knowledge.
    /// </summary>
    private static string NormalizeKnowledgeScope(string value, string anchorType)
    {
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized is "part_knowledge" or "assembly_knowledge")
            return normalized;
        return IsFunctionalGroupKnowledgeUnit(anchorType) ? "assembly_knowledge" : "part_knowledge";
    }

    /// <summary>
    /// The property may be a single string, an array of strings, or an array of objects. Other
    /// value kinds and other array entries are skipped silently.
    /// </summary>
    private static void AddRefs(JsonElement element, string propertyName, ISet<string> refs)
    {
        if (!element.TryGetProperty(propertyName, out var value))
            return;
        if (value.ValueKind == JsonValueKind.String)
        {
            AddRuleRef(value.GetString(), refs);
            return;
        }
        if (value.ValueKind != JsonValueKind.Array)
            return;
        foreach (var entry in value.EnumerateArray())
        {
            if (entry.ValueKind == JsonValueKind.String)
            {
                AddRuleRef(entry.GetString(), refs);
                continue;
            }
            if (entry.ValueKind != JsonValueKind.Object)
                continue;
            // An object entry can contribute up to three ids, because rule_id, id and code are all
            // tried and each one that passes the filter is added.
            AddRuleRef(ReadString(entry, "rule_id"), refs);
            AddRuleRef(ReadString(entry, "id"), refs);
            AddRuleRef(ReadString(entry, "code"), refs);
        }
    }

    /// <summary>
    /// Trims before testing so padded ids are stored in their trimmed form, and blank or null
    /// values are ignored.
    /// </summary>
    private static void AddRuleRef(string? value, ISet<string> refs)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;
        var text = value.Trim();
        if (IsRefinedRuleId(text))
            refs.Add(text);
    }

    /// <summary>
    /// Direct snake_case and camelCase properties take priority; FindString is consulted only when
    /// both are empty.
    /// </summary>
    private static string ExtractComponentId(JsonElement element)
    {
        return FirstNonEmpty(
            ReadString(element, "component_id"),
            ReadString(element, "componentId"),
            FindString(element, "component_id", "componentId"));
    }

    /// <summary>
    /// The first non-empty name wins in this order: instance_name, instanceName, component_name,
    /// display_name, then FindString over the same names.
    /// </summary>
    private static string ExtractInstanceName(JsonElement element)
    {
        return FirstNonEmpty(
            ReadString(element, "instance_name"),
            ReadString(element, "instanceName"),
            ReadString(element, "component_name"),
            ReadString(element, "display_name"),
            FindString(element, "instance_name", "instanceName", "component_name", "display_name"));
    }

    /// <summary>
    /// The anchor prefers dedupKey, then anchorId, then localId. For example, component "C1" with
    /// anchor id "A3" gives "C1::A3". Component "C1" with no anchor gives "C1", and a unit with
    /// none of these gives the literal "unit".
    /// </summary>
    private static string BuildUnitKey(string componentId, string localId, string dedupKey, string anchorId = "")
    {
        var anchor = FirstNonEmpty(dedupKey, anchorId, localId);
        if (!string.IsNullOrWhiteSpace(componentId) && !string.IsNullOrWhiteSpace(anchor))
            return componentId + "::" + anchor;
        return FirstNonEmpty(anchor, componentId, "unit");
    }

    /// <summary>
    /// Item and detail are cloned so the document outlives the JSON source it was read from. An
    /// undefined detail becomes an empty object, so later property reads see an object rather than
    /// an undefined element.
    /// </summary>
    private static MechanicalRuleSearchDocument BuildRuleSearchDocument(JsonElement item, JsonElement ruleDetail)
    {
        var retrieval = item.TryGetProperty("retrieval_unit", out var retrievalElement) ? retrievalElement : default;
        var ruleRetrievalSentence = ReadString(retrieval, "retrieval_sentence");
        var primaryView = ReadString(item, "primary_view");
        var secondaryViews = ReadStringArray(item, "secondary_views");
        var requiredModelFacts = ReadRuleRequiredModelFacts(ruleDetail);
        var retrievalText = BuildRuleRetrievalText(item, ruleDetail, retrieval);
        var terms = TokenizeForBm25(retrievalText);
        return new MechanicalRuleSearchDocument
        {
            Item = item.Clone(),
            Detail = ruleDetail.ValueKind == JsonValueKind.Undefined ? EmptyJsonObject() : ruleDetail.Clone(),
            RuleId = ReadString(item, "rule_id"),
            Code = ReadString(item, "code"),
            Title = ReadString(item, "title"),
            PrimaryView = primaryView,
            SecondaryViews = secondaryViews,
            RequiredModelFacts = requiredModelFacts,
            RuleRetrievalSentence = ruleRetrievalSentence,
            RetrievalText = retrievalText,
            Terms = terms,
            TermCounts = terms.GroupBy(term => term, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// The rule title and category can appear twice, once from the index item and once from the
    /// detail, which raises their term frequency in BM25.
    /// </summary>
    private static string BuildRuleRetrievalText(JsonElement item, JsonElement ruleDetail, JsonElement retrieval)
    {
        var values = new List<string>
        {
            ReadString(item, "title"),
            ReadString(item, "knowledge_category"),
            ReadString(retrieval, "retrieval_sentence"),
            string.Join(' ', ReadStringArray(retrieval, "aliases").Select(alias => TrimKnowledgeText(alias, 140))),
            string.Join(' ', ReadStringArray(item, "bad_if_tags")),
            string.Join(' ', ReadStringArray(item, "good_if_tags"))
        };
        if (ruleDetail.ValueKind == JsonValueKind.Object)
        {
            values.Add(ReadString(ruleDetail, "title"));
            values.Add(ReadString(ruleDetail, "knowledge_category"));
            if (ruleDetail.TryGetProperty("verification_rule", out var rule) && rule.ValueKind == JsonValueKind.Object)
            {
                values.Add(ReadString(rule, "bad_if"));
                values.Add(ReadString(rule, "good_if"));
            }
        }
        // Blank parts are dropped before joining, so missing fields leave no runs of extra spaces.
        return CleanKnowledgeText(string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value))));
    }

    /// <summary>
    /// Cleans first, then cuts; for example, an alias that is still 200 characters after cleaning
    /// keeps only its first 140.
    /// </summary>
    private static string TrimKnowledgeText(string value, int maxChars)
    {
        var cleaned = CleanKnowledgeText(value);
        return string.IsNullOrWhiteSpace(cleaned) || cleaned.Length <= maxChars ? cleaned : cleaned.Substring(0, maxChars);
    }

    /// <summary>
    /// Document frequency counts a term at most once per document because it iterates TermCounts
    /// keys, not the raw term list.
    /// </summary>
    private static MechanicalBm25Corpus BuildBm25Corpus(IReadOnlyList<MechanicalRuleSearchDocument> documents)
    {
        var documentFrequency = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var document in documents)
        {
            foreach (var term in document.TermCounts.Keys)
                documentFrequency[term] = documentFrequency.GetValueOrDefault(term) + 1;
        }

        // The floors of 1 on count and average length keep the IDF formula and the length ratio in
        // ComputeBm25 defined for an empty corpus.
        var documentCount = Math.Max(1, documents.Count);
        var averageDocumentLength = documents.Count == 0
            ? 1.0
            : Math.Max(1.0, documents.Average(doc => doc.Terms.Count));
        // Uses the non-negative BM25 IDF form ln(1 + (N − n + 0.5)/(n + 0.5)). With N = 10 and a
        // term in one document this is ln(1 + 9.5/1.5) ≈ 1.99. A term found in every one of the 10
        // documents gives ln(1 + 0.5/10.5) ≈ 0.05.
        var inverseDocumentFrequency = documentFrequency
            .ToDictionary(
                item => item.Key,
                item => Math.Log(1.0 + ((documentCount - item.Value + 0.5) / (item.Value + 0.5))),
                StringComparer.OrdinalIgnoreCase);
        return new MechanicalBm25Corpus
        {
            DocumentCount = documentCount,
            AverageDocumentLength = averageDocumentLength,
            InverseDocumentFrequency = inverseDocumentFrequency
        };
    }

    /// <summary>
    /// The caller supplies the unit's query terms and the corpus built over all candidate
    /// documents, so the scores of different rules share one IDF table.
    /// </summary>
    private static MechanicalRuleCandidate ScoreRuleCandidate(
        MechanicalRuleSearchDocument doc,
        IReadOnlyList<string> queryTerms,
        MechanicalLocalUnit unit,
        MechanicalBm25Corpus corpus)
    {
        var bm25Raw = ComputeBm25(queryTerms, doc, corpus);
        // Compresses the raw score logarithmically and caps it at 70. A raw 3.0 gives round(14 ×
        // ln 4) = 19, while about 142 or more is needed to reach the cap.
        var bm25Score = Math.Min(70, (int)Math.Round(14.0 * Math.Log(1.0 + bm25Raw)));
        var breakdown = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["bm25_semantic"] = bm25Score,
            ["bm25_raw_x100"] = (int)Math.Round(bm25Raw * 100)
        };
        var structureScore = ScoreWeakStructure(doc, unit, breakdown);
        var semanticIntentScore = ScoreSemanticIntentAlignment(doc, unit, breakdown);
        var inspectionRefScore = ScoreInspectionCardReference(doc, unit, breakdown);
        // The total is floored at zero, so negative contributions from the other scorers can lower
        // but never invert a score.
        var score = Math.Max(0, bm25Score + structureScore + semanticIntentScore + inspectionRefScore);
        return new MechanicalRuleCandidate
        {
            RuleId = doc.RuleId,
            Code = doc.Code,
            Title = doc.Title,
            PrimaryView = doc.PrimaryView,
            RuleRetrievalSentence = doc.RuleRetrievalSentence,
            Score = score,
            ScoreBreakdown = breakdown,
            ViewMatched = breakdown.ContainsKey("primary_view_weak_match") || breakdown.ContainsKey("secondary_view_weak_match"),
            IndexEntry = doc.Item,
            RuleDetail = doc.Detail
        };
    }

    /// <summary>
    /// Adds a fixed 28 points, recorded in the breakdown, when the unit's own inspection-card
    /// references name this rule's id, ignoring case.
    /// </summary>
    private static int ScoreInspectionCardReference(
        MechanicalRuleSearchDocument doc,
        MechanicalLocalUnit unit,
        Dictionary<string, int> breakdown)
    {
        if (unit.InspectionCardRefs.Count == 0 || string.IsNullOrWhiteSpace(doc.RuleId))
            return 0;
        if (!unit.InspectionCardRefs.Contains(doc.RuleId, StringComparer.OrdinalIgnoreCase))
            return 0;

        breakdown["inspection_card_targeted_lookup"] = 28;
        return 28;
    }

    /// <summary>
    /// Repeated query terms count once because of Distinct. A term missing from the IDF table adds
    /// nothing because idf stays 0.
    /// </summary>
    private static double ComputeBm25(IReadOnlyList<string> queryTerms, MechanicalRuleSearchDocument doc, MechanicalBm25Corpus corpus)
    {
        if (queryTerms.Count == 0 || doc.Terms.Count == 0)
            return 0.0;
        var score = 0.0;
        foreach (var term in queryTerms.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!doc.TermCounts.TryGetValue(term, out var frequency) || frequency <= 0)
                continue;
            corpus.InverseDocumentFrequency.TryGetValue(term, out var idf);
            const double k1 = 1.4;
            const double b = 0.75;
            // Normalises for document length; a document of exactly average length gives 1.4 ×
            // (0.25 + 0.75) = 1.4.
            var lengthPressure = k1 * (1.0 - b + b * (doc.Terms.Count / corpus.AverageDocumentLength));
            // For example, a term occurring twice in an average-length document adds idf × (2 ×
            // 2.4) / (2 + 1.4) ≈ 1.41 × idf.
            score += idf * ((frequency * (k1 + 1.0)) / (frequency + lengthPressure));
        }

        return score;
    }
}
