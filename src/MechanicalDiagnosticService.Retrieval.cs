/*
 * Finds rule candidates for each local semantic unit of a semantic graph and writes out the
 * results. RetrieveKnowledgeCandidates loads refined rule packages from index and store JSON files
 * under the knowledge index root. For each unit it picks the packages matching the unit's
 * knowledge scope, scores each rule against a query built from the unit, and keeps a wide ranked
 * list plus a short list selected for judgement. The resulting MechanicalKnowledgeRetrievalResult
 * is the input that the Markdown preview builder and both JSON artifact writers read, so retrieval
 * has to run before any of them.
 */
using System.Text;
using System.Text.Json;

internal sealed partial class MechanicalDiagnosticService
{
    /// <summary>
    /// Builds a Markdown preview from a finished retrieval result. It shows the optional component
    /// filter, counts, up to 30 contract issues, and for each unit at most 8 selected candidates
    /// with up to 6 required model facts each. Facts are read from RuleDetail, which retrieval sets
    /// only on selected candidates that have a store entry.
    /// </summary>
    private static string BuildRetrievalOnlyReport(MechanicalKnowledgeRetrievalResult retrieval, IReadOnlyList<string> contractIssues, IReadOnlyList<string> componentIds)
    {
        var report = new StringBuilder();
        report.AppendLine("# First Components Retrieval Preview");
        report.AppendLine();
        if (componentIds.Count > 0)
        {
            report.AppendLine($"Component filter: `{string.Join(", ", componentIds)}`");
        }

        report.AppendLine($"Local semantic units: {retrieval.Units.Count}");
        // Counts rule ids across all units' selected candidates. Blank ids are skipped, and ids
        // differing only in letter case count once.
        report.AppendLine($"Distinct selected rules: {retrieval.Units.SelectMany(u => u.Candidates).Select(c => c.RuleId).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase).Count()}");
        report.AppendLine();
        if (contractIssues.Count > 0)
        {
            report.AppendLine("## Contract Issues");
            foreach (var issue in contractIssues.Take(30))
            {
                report.AppendLine($"- {issue}");
            }

            // Issues beyond the first 30 are summarised. For example, 35 issues print 30 lines and
            // then "- ... 5 more".
            if (contractIssues.Count > 30)
            {
                report.AppendLine($"- ... {contractIssues.Count - 30} more");
            }

            report.AppendLine();
        }

        report.AppendLine("## Selected Rule Candidates");
        foreach (var unit in retrieval.Units)
        {
            report.AppendLine();
            // The heading uses UnitKey, or LocalId when UnitKey is empty.
            report.AppendLine($"### {FirstNonEmpty(unit.UnitKey, unit.LocalId)}");
            if (!string.IsNullOrWhiteSpace(unit.ComponentId) || !string.IsNullOrWhiteSpace(unit.InstanceName))
            {
                report.AppendLine($"- component: `{unit.ComponentId}` {unit.InstanceName}");
            }

            report.AppendLine($"- local_id: `{unit.LocalId}`");
            report.AppendLine($"- primary_view: `{unit.PrimaryView}`");
            report.AppendLine($"- pattern_type: `{unit.PatternType}`");
            report.AppendLine($"- retrieval_sentence: {unit.RetrievalSentence}");
            // A unit with no selected candidates still gets its own section, marked with "none",
            // and the loop moves on to the next unit.
            if (unit.Candidates.Count == 0)
            {
                report.AppendLine("- selected_rules: none");
                continue;
            }

            foreach (var candidate in unit.Candidates.Take(8))
            {
                report.AppendLine($"- {candidate.RuleId} score={candidate.Score}: {candidate.Title}");
                var facts = ReadRuleRequiredModelFacts(candidate.RuleDetail);
                if (facts.Count > 0)
                {
                    report.AppendLine($"  required_model_facts: {string.Join("; ", facts.Take(6))}");
                }
            }
        }

        return report.ToString();
    }
    /// <summary>
    /// Runs retrieval over every unit of the graph, using all available packages. Throws
    /// FileNotFoundException when neither package pair exists on disk. Returns the per-unit results
    /// together with the scopes and file paths of the loaded packages.
    /// </summary>
    private MechanicalKnowledgeRetrievalResult RetrieveKnowledgeCandidates(JsonElement semanticGraph, int maxRulesPerUnit)
    {
        // The per-unit cap on judgement candidates defaults to 4 when the argument is zero or
        // negative, and is clamped to 1..50. For example, 0 gives 4, 7 gives 7 and 80 gives 50.
        var limit = Math.Clamp(maxRulesPerUnit <= 0 ? 4 : maxRulesPerUnit, 1, 50);
        var packages = LoadRefinedMechanicalRulePackages("all");
        if (packages.Count == 0)
        {
            throw new FileNotFoundException("no refined rule index/store packages found under: " + _paths.MechanicalKnowledgeIndexRoot);
        }

        var units = ReadLocalSemanticUnits(semanticGraph);
        var retrievedUnits = new List<MechanicalRetrievedUnit>();

        foreach (var unit in units)
        {
            var selectedPackages = SelectRulePackagesForUnit(packages, unit);
            // Maps each rule id to its full store record. The first record wins when an id
            // repeats, and rules with blank ids are dropped.
            var rulesById = selectedPackages.SelectMany(package => package.Rules)
                .GroupBy(rule => ReadString(rule, "rule_id"), StringComparer.OrdinalIgnoreCase)
                .Where(group => !string.IsNullOrWhiteSpace(group.Key))
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Keeps one index row per refined rule id. Only the first row of an id survives.
            var rowsById = selectedPackages.SelectMany(package => package.Items)
                .Where(item => IsRefinedRuleId(ReadString(item, "rule_id")))
                .GroupBy(item => ReadString(item, "rule_id"), StringComparer.OrdinalIgnoreCase)
                .Where(group => !string.IsNullOrWhiteSpace(group.Key))
                .Select(group => group.First())
                .ToList();
            var documents = rowsById
                .Select(item =>
                {
                    var ruleId = ReadString(item, "rule_id");
                    // When the store has no record for an id, rule stays a default JsonElement and
                    // the search document is built from the index row alone.
                    rulesById.TryGetValue(ruleId, out var rule);
                    return BuildRuleSearchDocument(item, rule);
                })
                .Where(doc => !string.IsNullOrWhiteSpace(doc.RuleId))
                .ToList();
            // The scoring corpus is rebuilt for each unit from that unit's documents only. Its
            // contents therefore change with the packages the unit selected.
            var bm25Corpus = BuildBm25Corpus(documents);
            var query = BuildKnowledgeRetrievalQuery(unit);
            var queryTerms = TokenizeForBm25(query);
            // Keeps candidates with a positive score and sorts them by score, then by rule id, so
            // ties have a fixed order. Grouping by rule id (or by code when the id is empty) keeps
            // the first entry of each group, which is its highest-scoring one. At most 50
            // candidates are kept.
            var rankedCandidates = documents
                .Select(doc => ScoreRuleCandidate(doc, queryTerms, unit, bm25Corpus))
                .Where(candidate => candidate.Score > 0)
                .OrderByDescending(candidate => candidate.Score)
                .ThenBy(candidate => candidate.RuleId, StringComparer.OrdinalIgnoreCase)
                .GroupBy(candidate => FirstNonEmpty(candidate.RuleId, candidate.Code), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Take(50)
                .ToList();
            var candidates = rankedCandidates
                .Select(candidate =>
                {
                    var bm25Semantic = candidate.ScoreBreakdown.GetValueOrDefault("bm25_semantic", 0);
                    // A candidate is selected for judgement when its score is at least 45. It is
                    // also selected when the score breakdown holds an
                    // inspection_card_targeted_lookup entry and the score is at least 24. For
                    // example, a score of 30 passes only with that lookup entry.
                    var isConfidentTop =
                        candidate.Score >= 45 ||
                        (candidate.Score >= 45 && bm25Semantic >= 30) ||
                        (candidate.ScoreBreakdown.ContainsKey("inspection_card_targeted_lookup") && candidate.Score >= 24);
                    candidate.SelectedForJudgement = isConfidentTop;
                    // The reason reads "score >= 45" whenever the score reaches 45, even if the
                    // lookup entry is also present.
                    candidate.SelectionReason = isConfidentTop
                        ? candidate.Score >= 45
                            ? "score >= 45"
                            : candidate.ScoreBreakdown.ContainsKey("inspection_card_targeted_lookup")
                                ? "inspection card targeted lookup and score >= 24"
                                : "score >= 45 and bm25 semantic score >= 30"
                        : "below judgement threshold";
                    // The full store rule is attached only to selected candidates. The rest of the
                    // ranked list carries no rule detail.
                    if (isConfidentTop && rulesById.TryGetValue(candidate.RuleId, out var rule))
                    {
                        candidate.RuleDetail = rule;
                    }
                    return candidate;
                })
                .Where(candidate => candidate.SelectedForJudgement)
                .Take(limit)
                .ToList();
            retrievedUnits.Add(new MechanicalRetrievedUnit
            {
                UnitKey = BuildUnitKey(unit.ComponentId, unit.LocalId, unit.DedupKey, unit.AnchorId),
                ComponentId = unit.ComponentId,
                InstanceName = unit.InstanceName,
                LocalId = unit.LocalId,
                DedupKey = unit.DedupKey,
                DiagnosticStage = unit.DiagnosticStage,
                KnowledgeScope = unit.KnowledgeScope,
                RetrievalSentence = CleanKnowledgeText(unit.RetrievalSentence),
                AnchorType = unit.AnchorType,
                AnchorId = unit.AnchorId,
                PrimaryView = unit.PrimaryView,
                PatternType = unit.PatternType,
                InspectionCardRefs = unit.InspectionCardRefs,
                ImageEvidenceNames = unit.ImageEvidenceNames,
                FactBundle = unit.FactBundle,
                Candidates = candidates,
                RerankedCandidates = rankedCandidates,
                RetrievalSelectionPolicy = new MechanicalRetrievalSelectionPolicy
                {
                    WideCandidateLimit = 50,
                    JudgementScoreThreshold = 45,
                    ConditionalScoreThreshold = 45,
                    ConditionalEvidenceThreshold = 30,
                    InspectionCardLookupThreshold = 24,
                    MaxJudgementCandidates = limit
                }
            });
        }

        return new MechanicalKnowledgeRetrievalResult
        {
            Schema = "mechanical_knowledge_retrieval_result_v1",
            KnowledgeScope = string.Join("+", packages.Select(package => package.Scope)),
            IndexPath = string.Join(";", packages.Select(package => package.IndexPath)),
            StorePath = string.Join(";", packages.Select(package => package.StorePath)),
            Units = retrievedUnits
        };
    }

    /// <summary>
    /// Returns the packages whose scope equals the unit's normalised scope, ignoring letter case.
    /// When none match, it falls back to every loaded package, so a unit with an unknown scope is
    /// still searched.
    /// </summary>
    private static IReadOnlyList<MechanicalRulePackage> SelectRulePackagesForUnit(IReadOnlyList<MechanicalRulePackage> packages, MechanicalLocalUnit unit)
    {
        var scope = NormalizeKnowledgeScope(unit.KnowledgeScope, unit.AnchorType);
        var selected = packages.Where(package => package.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase)).ToList();
        return selected.Count > 0 ? selected : packages;
    }

    /// <summary>
    /// Treats an anchor as a functional-group unit only when its normalised type is
    /// "functional_group" or "interface".
    /// </summary>
    private static bool IsFunctionalGroupKnowledgeUnit(string anchorType)
    {
        var normalized = NormalizeAnchorType(anchorType);
        return normalized == "functional_group" || normalized == "interface";
    }

    /// <summary>
    /// Loads the package pairs allowed by knowledgeScope. "all" loads both, and a scope name loads
    /// only that package. Each package keeps only rules and index rows that have refined ids and
    /// belong to its chapters: chapter 18 for part knowledge and chapters 19 to 24 for assembly
    /// knowledge.
    /// </summary>
    private List<MechanicalRulePackage> LoadRefinedMechanicalRulePackages(string knowledgeScope)
    {
        var packageFiles = new[]
        {
            ("part_knowledge", "chapter18_rule_index_v1.json", "chapter18_rule_store_v1.json", (Func<JsonElement, bool>)(rule => RuleBelongsToChapter(rule, 18))),
            ("assembly_knowledge", "chapter19_24_rule_index_v1.json", "chapter19_24_rule_store_v1.json", (Func<JsonElement, bool>)(rule => Enumerable.Range(19, 6).Any(chapter => RuleBelongsToChapter(rule, chapter))))
        };

        var results = new List<MechanicalRulePackage>();
        foreach (var packageFile in packageFiles)
        {
            // An unrecognised scope matches neither entry and yields an empty list.
            if (!knowledgeScope.Equals("all", StringComparison.OrdinalIgnoreCase) &&
                !knowledgeScope.Equals(packageFile.Item1, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var indexPath = Path.Combine(_paths.MechanicalKnowledgeIndexRoot, packageFile.Item2);
            var storePath = Path.Combine(_paths.MechanicalKnowledgeIndexRoot, packageFile.Item3);
            // A pair with either file missing is skipped without error. The caller sees only fewer
            // packages.
            if (!File.Exists(indexPath) || !File.Exists(storePath))
            {
                continue;
            }

            // Both documents are disposed at the end of each iteration. The elements they hold
            // stop being usable after that, which is why the kept elements are cloned below.
            using var indexDocument = JsonDocument.Parse(File.ReadAllText(indexPath));
            using var storeDocument = JsonDocument.Parse(File.ReadAllText(storePath));
            // A store without a "rules" array, or with a value that is not an array, produces an
            // empty rule list instead of failing.
            var rules = storeDocument.RootElement.TryGetProperty("rules", out var rulesElement) && rulesElement.ValueKind == JsonValueKind.Array
                ? rulesElement.EnumerateArray()
                    .Where(rule => IsRefinedRuleId(ReadString(rule, "rule_id")))
                    .Where(packageFile.Item4)
                    .Select(rule => rule.Clone())
                    .ToList()
                : new List<JsonElement>();
            // Index rows pass the same id and chapter filters as store rules, so rows and rules of
            // one package cover the same chapters.
            var items = indexDocument.RootElement.TryGetProperty("items", out var itemsElement) && itemsElement.ValueKind == JsonValueKind.Array
                ? itemsElement.EnumerateArray()
                    .Where(item => IsRefinedRuleId(ReadString(item, "rule_id")))
                    .Where(packageFile.Item4)
                    .Select(item => item.Clone())
                    .ToList()
                : new List<JsonElement>();
            results.Add(new MechanicalRulePackage
            {
                Scope = packageFile.Item1,
                IndexPath = indexPath,
                StorePath = storePath,
                Items = items,
                Rules = rules
            });
        }

        return results;
    }

    /// <summary>
    /// Matches when the rule id or code starts with the chapter number and a dot, ignoring letter
    /// case. Otherwise it reads source_semantics.chapter. For chapter 18, "18.3.1" matches, while
    /// "180.1" does not, because the prefix includes the dot.
    /// </summary>
    private static bool RuleBelongsToChapter(JsonElement rule, int chapter)
    {
        var prefix = chapter.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".";
        var ruleId = ReadString(rule, "rule_id");
        var code = ReadString(rule, "code");
        if (ruleId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
            code.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The fallback needs an object with an integer chapter field. A chapter stored as text or
        // with a fraction does not match.
        return rule.TryGetProperty("source_semantics", out var semantics) &&
            semantics.ValueKind == JsonValueKind.Object &&
            semantics.TryGetProperty("chapter", out var chapterElement) &&
            chapterElement.ValueKind == JsonValueKind.Number &&
            chapterElement.TryGetInt32(out var chapterValue) &&
            chapterValue == chapter;
    }

    /// <summary>
    /// Writes two JSON files that have the same layout and differ only in their candidates. One
    /// holds the full reranked list, and the other holds only the candidates selected for
    /// judgement. The directory is created when it is missing, and existing files are overwritten.
    /// </summary>
    private static void WriteKnowledgeRetrievalArtifacts(string outputDir, MechanicalKnowledgeRetrievalResult retrieval)
    {
        Directory.CreateDirectory(outputDir);
        var rerankedPath = Path.Combine(outputDir, "knowledge_retrieval_reranked_candidates.json");
        var rerankedDocument = new
        {
            schema = retrieval.Schema,
            knowledge_scope = retrieval.KnowledgeScope,
            units = retrieval.Units.Select(unit => new
            {
                unit_key = unit.UnitKey,
                component_id = unit.ComponentId,
                instance_name = unit.InstanceName,
                local_id = unit.LocalId,
                diagnostic_stage = unit.DiagnosticStage,
                knowledge_scope = unit.KnowledgeScope,
                retrieval_sentence = unit.RetrievalSentence,
                primary_view = unit.PrimaryView,
                pattern_type = unit.PatternType,
                inspection_card_refs = unit.InspectionCardRefs,
                retrieval_policy = unit.RetrievalSelectionPolicy,
                candidates = unit.RerankedCandidates
            })
        };
        // A UTF8Encoding constructed with false writes no byte order mark at the start of the
        // file.
        File.WriteAllText(rerankedPath, JsonSerializer.Serialize(rerankedDocument, MechanicalJsonOptions.Default), new UTF8Encoding(false));

        var selectedPath = Path.Combine(outputDir, "knowledge_retrieval_selected_for_judgement.json");
        var document = new
        {
            schema = retrieval.Schema,
            knowledge_scope = retrieval.KnowledgeScope,
            units = retrieval.Units.Select(unit => new
            {
                unit_key = unit.UnitKey,
                component_id = unit.ComponentId,
                instance_name = unit.InstanceName,
                local_id = unit.LocalId,
                diagnostic_stage = unit.DiagnosticStage,
                knowledge_scope = unit.KnowledgeScope,
                retrieval_sentence = unit.RetrievalSentence,
                primary_view = unit.PrimaryView,
                pattern_type = unit.PatternType,
                inspection_card_refs = unit.InspectionCardRefs,
                retrieval_policy = unit.RetrievalSelectionPolicy,
                candidates = unit.Candidates
            })
        };
        File.WriteAllText(selectedPath, JsonSerializer.Serialize(document, MechanicalJsonOptions.Default), new UTF8Encoding(false));
    }

    /// <summary>
    /// Splits units into functional-group units and all others, and writes each group to its own
    /// stage file. Each unit goes into exactly one file, and a file is still written when its group
    /// is empty.
    /// </summary>
    private static void WriteStagedKnowledgeRetrievalArtifacts(string outputDir, MechanicalKnowledgeRetrievalResult retrieval)
    {
        var functionalUnits = retrieval.Units.Where(IsFunctionalGroupJudgementUnit).ToList();
        var partUnits = retrieval.Units.Where(unit => !IsFunctionalGroupJudgementUnit(unit)).ToList();
        // The stage and scope labels are fixed per file and are not taken from the units' own
        // KnowledgeScope values.
        WriteStage("knowledge_retrieval_functional_group_candidates.json", "functional_group_check", "assembly_knowledge", functionalUnits);
        WriteStage("knowledge_retrieval_group_internal_part_candidates.json", "group_internal_part_check", "part_knowledge", partUnits);

        void WriteStage(string fileName, string stage, string scope, IReadOnlyList<MechanicalRetrievedUnit> units)
        {
            var path = Path.Combine(outputDir, fileName);
            var document = new
            {
                schema = "mechanical_staged_knowledge_retrieval_v1",
                diagnostic_stage = stage,
                knowledge_scope = scope,
                unit_count = units.Count,
                candidate_count = units.SelectMany(unit => unit.Candidates).Count(),
                units
            };
            File.WriteAllText(path, JsonSerializer.Serialize(document, MechanicalJsonOptions.Default), new UTF8Encoding(false));
        }
    }
}
