/*
 * Checks and reshapes the semantic graph used for retrieval. ValidateSemanticGraphForRetrieval
 * checks each local semantic unit for required text, a known anchor type, an anchor id, a unique
 * dedup key, clean retrieval sentences, a retrieval chain and image evidence. It then cross-checks
 * linked subgraph ids and runs the coverage audit checks, returning readable issue strings; an
 * empty list means the graph passed. FilterSemanticGraphByComponents cuts a graph down to chosen
 * components. NormalizeSemanticGraphForRetrieval rewrites units through a mutable JsonNode copy,
 * rebuilds their subgraphs and audit, and returns an immutable element.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed partial class MechanicalDiagnosticService
{
    /// <summary>
    /// Without a non-empty local_semantic_units array the method returns that single issue at once,
    /// so the subgraph and coverage checks are skipped.
    /// </summary>
    private static List<string> ValidateSemanticGraphForRetrieval(JsonElement semanticGraph)
    {
        var issues = new List<string>();
        if (!semanticGraph.TryGetProperty("local_semantic_units", out var units) ||
            units.ValueKind != JsonValueKind.Array ||
            units.GetArrayLength() == 0)
        {
            issues.Add("local_semantic_units is missing or empty");
            return issues;
        }

        // index is 1-based and only feeds the fallback label, so a third unit with neither
        // local_id nor id is reported as #3. Dedup keys and linked ids compare case-insensitively,
        // so "Gear-1" and "gear-1" count as duplicates.
        var index = 0;
        var dedupKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var linkedSubgraphIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var unit in units.EnumerateArray())
        {
            index++;
            var label = FirstNonEmpty(ReadString(unit, "local_id"), ReadString(unit, "id"), $"#{index}");
            var linkedSubgraphId = ReadString(unit, "linked_subgraph_id");
            var primaryView = ReadString(unit, "primary_view");
            var sentence = ReadString(unit, "retrieval_sentence");
            var dedupKey = ReadString(unit, "dedup_key");
            var anchorType = ReadString(unit, "anchor_type");
            // Linked ids are gathered here and checked against local_subgraphs only after all
            // units have been seen.
            if (!string.IsNullOrWhiteSpace(linkedSubgraphId))
            {
                linkedSubgraphIds.Add(linkedSubgraphId);
            }
            if (string.IsNullOrWhiteSpace(primaryView))
            {
                issues.Add($"{label}: primary_view is empty");
            }
            if (string.IsNullOrWhiteSpace(sentence))
            {
                issues.Add($"{label}: retrieval_sentence is empty");
            }
            if (string.IsNullOrWhiteSpace(anchorType))
            {
                issues.Add($"{label}: anchor_type is empty");
            }
            else if (!IsAllowedAnchorType(anchorType))
            {
                issues.Add($"{label}: anchor_type is invalid: {anchorType}");
            }
            // Either a top-level anchor_id or a non-blank fact_bundle.anchor.id satisfies the
            // anchor requirement.
            if (string.IsNullOrWhiteSpace(ReadString(unit, "anchor_id")) &&
                !HasFactBundleAnchor(unit))
            {
                issues.Add($"{label}: anchor_id or fact_bundle.anchor.id is required");
            }
            if (string.IsNullOrWhiteSpace(dedupKey))
            {
                issues.Add($"{label}: dedup_key is empty");
            }
            else if (!dedupKeys.Add(dedupKey))
            {
                issues.Add($"{label}: duplicate dedup_key '{dedupKey}'");
            }
            if (ContainsJudgementWords(sentence))
            {
                issues.Add($"{label}: retrieval_sentence contains judgement words");
            }
            if (ContainsTechnicalBrepReference(sentence))
            {
                issues.Add($"{label}: retrieval_sentence contains raw B-rep ids; use human-readable mechanical semantics instead");
            }
            // The three chain fields are checked only when retrieval_chain is an object; otherwise
            // one missing issue stands for all of them.
            if (!unit.TryGetProperty("retrieval_chain", out var chain) || chain.ValueKind != JsonValueKind.Object)
            {
                issues.Add($"{label}: retrieval_chain is missing");
            }
            else
            {
                if (string.IsNullOrWhiteSpace(ReadString(chain, "geometric_fact_for_retrieval")))
                {
                    issues.Add($"{label}: retrieval_chain.geometric_fact_for_retrieval is empty");
                }
                if (string.IsNullOrWhiteSpace(ReadString(chain, "mechanical_role")))
                {
                    issues.Add($"{label}: retrieval_chain.mechanical_role is empty");
                }
                if (string.IsNullOrWhiteSpace(ReadString(chain, "process_assembly_maintenance_semantics")))
                {
                    issues.Add($"{label}: retrieval_chain.process_assembly_maintenance_semantics is empty");
                }
            }
            if (!unit.TryGetProperty("fact_bundle", out var factBundle) ||
                factBundle.ValueKind != JsonValueKind.Object)
            {
                issues.Add($"{label}: fact_bundle is missing");
            }
            // Image names may sit on the unit or inside fact_bundle. A fact_bundle status of
            // no_exported_interface_image_for_anchor excuses a unit that has none in either place.
            var visualEvidenceIgnorable = ReadString(factBundle, "image_evidence_status")
                .Equals("no_exported_interface_image_for_anchor", StringComparison.OrdinalIgnoreCase);
            if (CountArray(unit, "image_evidence_names") == 0 &&
                CountArray(factBundle, "image_evidence_names") == 0 &&
                !visualEvidenceIgnorable)
            {
                issues.Add($"{label}: image_evidence_names is empty");
            }
        }
        // If local_subgraphs is missing or empty only that issue is added, and dangling linked ids
        // are not listed separately.
        if (!semanticGraph.TryGetProperty("local_subgraphs", out var subgraphs) ||
            subgraphs.ValueKind != JsonValueKind.Array ||
            subgraphs.GetArrayLength() == 0)
        {
            issues.Add("local_subgraphs is missing or empty");
        }
        else
        {
            var subgraphIds = subgraphs.EnumerateArray()
                .Select(item => ReadString(item, "id"))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var linkedSubgraphId in linkedSubgraphIds)
            {
                if (!subgraphIds.Contains(linkedSubgraphId))
                {
                    issues.Add($"linked_subgraph_id '{linkedSubgraphId}' is referenced by local_semantic_units but missing from local_subgraphs");
                }
            }
        }
        // Coverage checks run after the per-unit checks and append to the same list.
        AddSemanticCoverageIssues(semanticGraph, issues);
        return issues;
    }

    /// <summary>
    /// Coverage is compared against the number of distinct part_design_required components. The
    /// minimum unit count is the component count itself below 8, and min(count, 12) from 8 upward:
    /// 5 components need 5 units, 10 need 10, 30 need only 12. With no such components, both the
    /// unit floor and the part accounting check are skipped.
    /// </summary>
    private static void AddSemanticCoverageIssues(JsonElement semanticGraph, List<string> issues)
    {
        var expectedComponents = CountPartDesignRequiredComponents(semanticGraph);
        var actualUnits = CountArray(semanticGraph, "local_semantic_units");
        if (expectedComponents > 0)
        {
            var minimumExpected = expectedComponents >= 8 ? Math.Min(expectedComponents, 12) : expectedComponents;
            if (actualUnits < minimumExpected)
            {
                issues.Add($"semantic coverage is too low: {actualUnits} local_semantic_units for {expectedComponents} part_design_required component instances; expected at least {minimumExpected} before feature/interface/group units");
            }
        }

        if (!semanticGraph.TryGetProperty("semantic_coverage_audit", out var audit) ||
            audit.ValueKind != JsonValueKind.Object)
        {
            issues.Add("semantic_coverage_audit is missing");
            return;
        }

        // Every required component must be either listed as covered or named as an uncovered part
        // anchor. For example, 10 expected with 7 covered and 2 uncovered part anchors sums to 9
        // and is reported.
        if (expectedComponents > 0)
        {
            var covered = CountArray(audit, "covered_part_component_ids");
            var uncoveredParts = CountUncoveredPartAnchors(audit);
            if (covered + uncoveredParts < expectedComponents)
            {
                issues.Add($"semantic_coverage_audit does not account for all part_design_required components: covered={covered}, uncovered_parts={uncoveredParts}, expected={expectedComponents}");
            }
        }

        // A missing count table ends the audit checks here, so the per-type and functional-group
        // checks below only run when it exists.
        if (!audit.TryGetProperty("local_unit_count_by_anchor_type", out var counts) ||
            counts.ValueKind != JsonValueKind.Object)
        {
            issues.Add("semantic_coverage_audit.local_unit_count_by_anchor_type is missing");
            return;
        }
        var actualCounts = CountLocalUnitsByAnchorType(semanticGraph);
        // Each of the four types is compared. A type absent from the table reads as 0 through
        // ReadInt, and an absent actual count stays 0 from TryGetValue, so a type missing on both
        // sides passes.
        foreach (var anchorType in new[] { "part", "feature", "interface", "functional_group" })
        {
            var declared = ReadInt(counts, anchorType);
            actualCounts.TryGetValue(anchorType, out var actual);
            if (declared != actual)
            {
                issues.Add($"semantic_coverage_audit.local_unit_count_by_anchor_type.{anchorType}={declared} does not match actual local_semantic_units count {actual}");
            }
        }

        // Candidate groups count as covered by either functional_group or interface units; the
        // issue is raised only when both counts are zero.
        var candidateGroupCount = CountArray(audit, "candidate_functional_group_ids");
        if (candidateGroupCount > 0 &&
            actualCounts.GetValueOrDefault("functional_group") + actualCounts.GetValueOrDefault("interface") == 0)
        {
            issues.Add($"functional-group coverage is missing: {candidateGroupCount} candidate functional groups exist, but no functional_group or interface local_semantic_units were generated");
        }
    }

    /// <summary>
    /// Units without an explicit anchor_type are classified by InferAnchorType. The result is
    /// normalized so aliases such as component and part land in one bucket; units that stay
    /// unclassified are not counted.
    /// </summary>
    private static Dictionary<string, int> CountLocalUnitsByAnchorType(JsonElement semanticGraph)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (!semanticGraph.TryGetProperty("local_semantic_units", out var units) ||
            units.ValueKind != JsonValueKind.Array)
        {
            return counts;
        }

        foreach (var unit in units.EnumerateArray())
        {
            var anchorType = NormalizeAnchorType(FirstNonEmpty(
                ReadString(unit, "anchor_type"),
                InferAnchorType(unit)));
            if (!string.IsNullOrWhiteSpace(anchorType))
            {
                counts[anchorType] = counts.TryGetValue(anchorType, out var existing) ? existing + 1 : 1;
            }
        }

        return counts;
    }

    /// <summary>
    /// Keywords are searched as substrings of local_id, pattern_type and dedup_key joined together,
    /// and the first matching rule wins. A key like part_hole_interface is counted as part because
    /// part is tested first.
    /// </summary>
    private static string InferAnchorType(JsonElement unit)
    {
        var text = $"{ReadString(unit, "local_id")} {ReadString(unit, "pattern_type")} {ReadString(unit, "dedup_key")}".ToLowerInvariant();
        if (text.Contains("part")) return "part";
        if (text.Contains("interface") || text.Contains("contact") || text.Contains("mate") || text.Contains("fit")) return "interface";
        if (text.Contains("group") || text.Contains("functional")) return "functional_group";
        if (text.Contains("feature") || text.Contains("hole") || text.Contains("boss") || text.Contains("slot")) return "feature";
        return "";
    }

    /// <summary>
    /// Trims and lowercases, then folds aliases onto the four canonical types. Any other value is
    /// returned lowercased, so IsAllowedAnchorType can reject it.
    /// </summary>
    private static string NormalizeAnchorType(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        return normalized switch
        {
            "component" => "part",
            "part" => "part",
            "feature" => "feature",
            "face_group" => "feature",
            "relation" => "interface",
            "interface" => "interface",
            "functional_group" => "functional_group",
            "group" => "functional_group",
            _ => normalized,
        };
    }

    private static bool IsAllowedAnchorType(string value)
    {
        var normalized = NormalizeAnchorType(value);
        return normalized == "part" ||
            normalized == "feature" ||
            normalized == "interface" ||
            normalized == "functional_group";
    }

    private static bool HasFactBundleAnchor(JsonElement unit)
    {
        return unit.TryGetProperty("fact_bundle", out var bundle) &&
            bundle.ValueKind == JsonValueKind.Object &&
            bundle.TryGetProperty("anchor", out var anchor) &&
            anchor.ValueKind == JsonValueKind.Object &&
            !string.IsNullOrWhiteSpace(ReadString(anchor, "id"));
    }

    /// <summary>
    /// Returns 0 when the element is not an object, the property is absent, or the value is neither
    /// an Int32 number nor a string that int.TryParse accepts. So 3.5 or "abc" both read as 0,
    /// while "12" reads as 12.
    /// </summary>
    private static int ReadInt(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(property, out var value))
        {
            return 0;
        }
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
        {
            return number;
        }
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out number))
        {
            return number;
        }
        return 0;
    }

    /// <summary>
    /// Nodes are matched on type component and review_scope part_design_required, ignoring case,
    /// and keyed by id or, failing that, display_name. Repeated ids count once, and nodes with
    /// neither are ignored.
    /// </summary>
    private static int CountPartDesignRequiredComponents(JsonElement semanticGraph)
    {
        if (!semanticGraph.TryGetProperty("nodes", out var nodes) ||
            nodes.ValueKind != JsonValueKind.Array)
        {
            return 0;
        }

        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in nodes.EnumerateArray())
        {
            if (string.Equals(ReadString(node, "type"), "component", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(ReadString(node, "review_scope"), "part_design_required", StringComparison.OrdinalIgnoreCase))
            {
                var id = FirstNonEmpty(ReadString(node, "id"), ReadString(node, "display_name"));
                if (!string.IsNullOrWhiteSpace(id))
                {
                    ids.Add(id);
                }
            }
        }
        return ids.Count;
    }

    /// <summary>
    /// Only entries whose anchor_type is part or component count; uncovered feature or interface
    /// anchors do not offset the part shortfall.
    /// </summary>
    private static int CountUncoveredPartAnchors(JsonElement audit)
    {
        if (!audit.TryGetProperty("uncovered_candidate_anchors", out var items) ||
            items.ValueKind != JsonValueKind.Array)
        {
            return 0;
        }

        var count = 0;
        foreach (var item in items.EnumerateArray())
        {
            var anchorType = ReadString(item, "anchor_type");
            if (anchorType.Equals("part", StringComparison.OrdinalIgnoreCase) ||
                anchorType.Equals("component", StringComparison.OrdinalIgnoreCase))
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Blank ids are discarded first; if none remain, the whole graph is returned as a clone rather
    /// than an empty graph.
    /// </summary>
    private static JsonElement FilterSemanticGraphByComponents(JsonElement graph, IReadOnlyCollection<string> componentIds)
    {
        var allowed = componentIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (allowed.Count == 0)
        {
            return graph.Clone();
        }

        // A node matches on id, or on component_id only when id is blank, because FirstNonEmpty
        // takes the first non-empty value.
        var nodes = ReadArray(graph, "nodes")
            .Where(node => allowed.Contains(FirstNonEmpty(ReadString(node, "id"), ReadString(node, "component_id"))))
            .Select(node => node.Clone())
            .ToList();
        var units = ReadArray(graph, "local_semantic_units")
            .Where(unit => allowed.Contains(ReadString(unit, "component_id")))
            .Select(unit => unit.Clone())
            .ToList();
        var linkedSubgraphIds = units
            .Select(unit => ReadString(unit, "linked_subgraph_id"))
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A subgraph survives if its own component is allowed or if any kept unit links to it, so
        // subgraphs of other components that kept units link to are retained too.
        var subgraphs = ReadArray(graph, "local_subgraphs")
            .Where(subgraph => allowed.Contains(ReadString(subgraph, "component_id")) ||
                               linkedSubgraphIds.Contains(ReadString(subgraph, "id")))
            .Select(subgraph => subgraph.Clone())
            .ToList();

        // The output is a fresh object in which relations, functional groups and manual anchors
        // are emptied and focus_component_ids is sorted case-insensitively. Schema and
        // generation_mode fall back to defaults when blank. uncertain_roles, missing_facts and
        // evidence_index are passed through without filtering.
        return JsonSerializer.SerializeToElement(new
        {
            schema = FirstNonEmpty(ReadString(graph, "schema"), "mechanical_semantic_graph_v1"),
            generation_mode = FirstNonEmpty(ReadString(graph, "generation_mode"), "filtered_component_local_subgraphs"),
            focus_component_ids = allowed.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList(),
            nodes,
            relations = Array.Empty<object>(),
            functional_groups = Array.Empty<object>(),
            manual_anchor_index = new
            {
                note = "Filtered graph for retrieval preview.",
                focus_component_ids = allowed.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToList(),
                anchors = Array.Empty<object>(),
            },
            local_semantic_units = units,
            local_subgraphs = subgraphs,
            uncertain_roles = ReadArray(graph, "uncertain_roles"),
            missing_facts = ReadArray(graph, "missing_facts"),
            evidence_index = ReadArray(graph, "evidence_index"),
        }, MechanicalJsonOptions.Default);
    }

    /// <summary>
    /// Works on a mutable JsonNode copy so units can be rewritten; a root that is not a JSON object
    /// is returned as an unchanged clone.
    /// </summary>
    private static JsonElement NormalizeSemanticGraphForRetrieval(JsonElement graph, string? outputDir = null)
    {
        if (JsonNode.Parse(graph.GetRawText()) is not JsonObject root)
        {
            return graph.Clone();
        }

        var units = root["local_semantic_units"] as JsonArray;
        if (units is not null)
        {
            // Each unit is normalized before evidence images are added and dedup keys made unique,
            // so both later steps see canonical anchor types and defaulted arrays.
            foreach (var unit in units.OfType<JsonObject>())
            {
                NormalizeGraphLocalUnit(unit);
            }
            EnrichGraphLocalUnitsWithEvidenceImages(units, outputDir);
            EnsureUniqueGraphDedupKeys(units);
        }

        var subgraphs = root["local_subgraphs"] as JsonArray;
        // Whenever units exist, local_subgraphs is replaced by subgraphs rebuilt from them,
        // discarding the supplied ones; without units the original array is left in place.
        if (units is not null)
        {
            subgraphs = BuildGraphSubgraphsForLocalUnits(units);
            root["local_subgraphs"] = subgraphs;
        }

        // The audit is rebuilt from the normalized units, and is still passed through
        // NormalizeCoverageAudit when units is null.
        root["semantic_coverage_audit"] = NormalizeCoverageAudit(
            root["semantic_coverage_audit"] as JsonObject,
            units);

        // Clone detaches the result from the JsonDocument, which is disposed when the method
        // returns.
        using var document = JsonDocument.Parse(root.ToJsonString(MechanicalJsonOptions.Default));
        return document.RootElement.Clone();
    }

    private static void NormalizeGraphLocalUnit(JsonObject unit)
    {
        // anchor_type is rewritten first, and the subgraph id below reads it back, so
        // linked_subgraph_id is built from the normalized type.
        unit["anchor_type"] = NormalizeGraphAnchorType(
            NodeString(unit, "anchor_type"),
            NodeString(unit, "primary_view"),
            NodeString(unit, "pattern_type"),
            JsonNodeText(unit["retrieval_relations"]));

        // linked_subgraph_id is overwritten only when anchor_id is present; otherwise any supplied
        // value is kept.
        var anchorId = NodeString(unit, "anchor_id");
        if (!string.IsNullOrWhiteSpace(anchorId))
        {
            unit["linked_subgraph_id"] = StableGraphSubgraphId(
                NodeString(unit, "component_id"),
                NodeString(unit, "anchor_type"),
                anchorId);
        }

        unit["retrieval_chain"] = NormalizeGraphRetrievalChain(unit);
        unit["fact_bundle"] = NormalizeGraphFactBundle(unit);
        // ??= fills in an empty array only where the property is absent or null, leaving existing
        // arrays as they are.
        unit["secondary_views"] ??= new JsonArray();
        unit["retrieval_semantic_roles"] ??= new JsonArray();
        unit["retrieval_fact_tags"] ??= new JsonArray();
        unit["retrieval_relations"] ??= new JsonArray();
        unit["image_evidence_names"] ??= new JsonArray();
        // A missing dedup_key is generated last, after the fields above have been normalized.
        if (string.IsNullOrWhiteSpace(NodeString(unit, "dedup_key")))
        {
            unit["dedup_key"] = StableGraphDedupKey(unit);
        }
    }
}
