/*
 * Normalizes and enriches the JSON "local semantic units" of a mechanical diagnostic graph. Units
 * get up to four evidence images matched through shared evidence refs, dedup keys that do not
 * collide, normalized anchor types, retrieval chains and fact bundles, one subgraph object per
 * linked subgraph id, and per-anchor-type counts for a coverage audit. Image enrichment builds a
 * fact bundle through NormalizeGraphFactBundle when a unit has none. Shared helpers read string
 * properties leniently, join arrays with a full-width semicolon, and deep-copy nodes through JSON
 * text so a copy can be attached under a second parent.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Net.Http.Headers;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;

internal sealed partial class MechanicalDiagnosticService
{
    private static void EnrichGraphLocalUnitsWithEvidenceImages(JsonArray units, string? outputDir)
    {
        // Returns without touching any unit when the output folder is blank or missing.
        if (string.IsNullOrWhiteSpace(outputDir) || !Directory.Exists(outputDir)) return;
        var images = CollectEvidenceImages(outputDir);
        foreach (var unit in units.OfType<JsonObject>())
        {
            // The bundle is written back so a newly built bundle becomes part of the unit before
            // image names are written into it.
            var factBundle = unit["fact_bundle"] as JsonObject ?? NormalizeGraphFactBundle(unit);
            unit["fact_bundle"] = factBundle;
            var imageNames = unit["image_evidence_names"] as JsonArray ?? new JsonArray();
            var factImageNames = factBundle["image_evidence_names"] as JsonArray ?? new JsonArray();
            // A unit that already lists image names, on itself or in its bundle, is left
            // unchanged, so an earlier selection is never overwritten.
            if (imageNames.Count > 0 || factImageNames.Count > 0)
            {
                continue;
            }
            var evidenceRefs = GraphUnitEvidenceRefs(unit);
            var anchorType = NodeString(unit, "anchor_type");
            var stage = NodeString(unit, "diagnostic_stage");
            // Interface, functional-group and functional_group_check units are assembly units and
            // may only take images that IsFunctionalGroupEvidenceImage accepts.
            var assemblyUnit = anchorType.Equals("interface", StringComparison.OrdinalIgnoreCase)
                || anchorType.Equals("functional_group", StringComparison.OrdinalIgnoreCase)
                || stage.Equals("functional_group_check", StringComparison.OrdinalIgnoreCase);
            // An image qualifies when any of its binding refs is in the unit's case-insensitive
            // ref set. Images are ordered by priority and then by name, and DistinctBy keeps the
            // first image for each name. At most four are kept.
            var selected = images
                .Where(image => !assemblyUnit || IsFunctionalGroupEvidenceImage(image))
                .Where(image => image.BindingRefs.Any(evidenceRefs.Contains))
                .OrderBy(image => EvidenceImagePriority(image.FilePath))
                .ThenBy(image => image.Name, StringComparer.OrdinalIgnoreCase)
                .DistinctBy(image => image.Name, StringComparer.OrdinalIgnoreCase)
                .Take(4)
                .Select(image => image.Name)
                .ToList();
            if (selected.Count > 0)
            {
                var selectedArray = StringJsonArray(selected);
                unit["image_evidence_names"] = selectedArray;
                // A JsonNode can have only one parent, so the bundle gets a clone. Assigning the
                // same array twice would throw.
                factBundle["image_evidence_names"] = selectedArray.DeepClone();
                // Drops any earlier "no image" status once images are found.
                factBundle.Remove("image_evidence_status");
            }
            else if (assemblyUnit && evidenceRefs.Count > 0)
            {
                // This status is only set for assembly units that have refs but matched nothing.
                // Feature and part units with no match get no status.
                factBundle["image_evidence_status"] = "no_exported_interface_image_for_anchor";
            }
        }
    }

    /// <summary>
    /// Gathers refs from the unit's evidence_refs and retrieval_relations and from its bundle's
    /// evidence_refs. Duplicates that differ only in case collapse into one.
    /// </summary>
    private static HashSet<string> GraphUnitEvidenceRefs(JsonObject unit)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddGraphEvidenceRefs(unit["evidence_refs"], result);
        AddGraphEvidenceRefs(unit["retrieval_relations"], result);
        if (unit["fact_bundle"] is JsonObject factBundle)
        {
            AddGraphEvidenceRefs(factBundle["evidence_refs"], result);
        }
        return result;
    }

    /// <summary>
    /// Works recursively: strings are trimmed and added, nested arrays are flattened, and numbers,
    /// objects and blanks are skipped. For example, ["a", [" B "], 3] adds "a" and "B".
    /// </summary>
    private static void AddGraphEvidenceRefs(JsonNode? node, HashSet<string> result)
    {
        if (node is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text))
        {
            result.Add(text.Trim());
            return;
        }
        if (node is not JsonArray array) return;
        foreach (var item in array)
        {
            AddGraphEvidenceRefs(item, result);
        }
    }

    private static JsonArray StringJsonArray(IEnumerable<string> values)
    {
        var array = new JsonArray();
        // Blank values are dropped, and a case-insensitive Distinct keeps the first spelling of
        // each value.
        foreach (var value in values.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            array.Add(value);
        }
        return array;
    }

    private static void EnsureUniqueGraphDedupKeys(JsonArray units)
    {
        var list = units.OfType<JsonObject>().ToList();
        // First pass: every unit whose key is blank or shared, compared case-insensitively, gets a
        // content-hash key.
        foreach (var duplicates in list.GroupBy(unit => NodeString(unit, "dedup_key"), StringComparer.OrdinalIgnoreCase)
                                       .Where(group => string.IsNullOrWhiteSpace(group.Key) || group.Count() > 1))
        {
            foreach (var unit in duplicates)
            {
                unit["dedup_key"] = StableGraphDedupKey(unit);
            }
        }
        // Second pass: units whose content is identical still hash to the same key. Each of them
        // gets a suffix: its local_id or, when that is empty, its 1-based position in local_id
        // order. An example is "feature:f1:abc123def456:u7".
        foreach (var group in list.GroupBy(unit => NodeString(unit, "dedup_key"), StringComparer.OrdinalIgnoreCase).Where(group => group.Count() > 1))
        {
            var index = 0;
            foreach (var unit in group.OrderBy(unit => NodeString(unit, "local_id"), StringComparer.OrdinalIgnoreCase))
            {
                index++;
                unit["dedup_key"] = NodeString(unit, "dedup_key") + ":" + FirstNonEmpty(NodeString(unit, "local_id"), index.ToString(CultureInfo.InvariantCulture));
            }
        }
    }

    private static string StableGraphDedupKey(JsonObject unit)
    {
        // Refs are sorted so that the hash does not depend on the order in which the set
        // enumerates them.
        var refs = string.Join("|", GraphUnitEvidenceRefs(unit).OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
        var source = string.Join("|", NodeString(unit, "anchor_type"), NodeString(unit, "anchor_id"), NodeString(unit, "primary_view"), refs, NodeString(unit, "retrieval_sentence"));
        // Only the first 12 lowercase hex characters of the SHA-256 digest are kept, which is 48
        // bits.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant()[..12];
        // The readable prefix uses the fallbacks "unit" and local_id/"unknown", while the hash
        // covers the raw fields. The same content gives the same key on every run.
        return $"{FirstNonEmpty(NodeString(unit, "anchor_type"), "unit")}:{FirstNonEmpty(NodeString(unit, "anchor_id"), NodeString(unit, "local_id"), "unknown")}:{hash}";
    }

    private static string NormalizeGraphAnchorType(string anchorType, string primaryView, string patternType, string relationsText)
    {
        var evidence = $"{anchorType} {primaryView} {patternType} {relationsText}".ToLowerInvariant();
        // These are plain substring checks over all four texts joined together, so any word
        // containing "fit" or "mate" also matches. The interface test runs before the anchor-type
        // mapping and wins over it.
        if (evidence.Contains("mate") || evidence.Contains("contact") || evidence.Contains("fit") || evidence.Contains("interface") || evidence.Contains("assembly_contact_fit"))
        {
            return "interface";
        }
        // component or part maps to "part", and group or functional_group maps to
        // "functional_group". Anything else, including an empty value, becomes "feature".
        return anchorType.Equals("component", StringComparison.OrdinalIgnoreCase) || anchorType.Equals("part", StringComparison.OrdinalIgnoreCase) ? "part"
            : anchorType.Equals("group", StringComparison.OrdinalIgnoreCase) || anchorType.Equals("functional_group", StringComparison.OrdinalIgnoreCase) ? "functional_group"
            : "feature";
    }

    /// <summary>
    /// Always returns a new object and never changes the unit. An existing chain object keeps its
    /// own fields, and blanks are filled from the unit's retrieval fields.
    /// </summary>
    private static JsonObject NormalizeGraphRetrievalChain(JsonObject unit)
    {
        var node = unit["retrieval_chain"];
        if (node is JsonObject existing)
        {
            return new JsonObject
            {
                ["geometric_fact_for_retrieval"] = FirstNonEmpty(NodeString(existing, "geometric_fact_for_retrieval"), NodeString(unit, "retrieval_sentence")),
                ["mechanical_role"] = FirstNonEmpty(NodeString(existing, "mechanical_role"), JoinNodeValues(unit["retrieval_semantic_roles"])),
                ["process_assembly_maintenance_semantics"] = FirstNonEmpty(NodeString(existing, "process_assembly_maintenance_semantics"), JoinNodeValues(unit["retrieval_fact_tags"]), JoinNodeValues(unit["retrieval_relations"]))
            };
        }
        // When retrieval_chain is a string, or any other non-object, its text becomes the
        // geometric fact. The other two fields come only from unit fields.
        return new JsonObject
        {
            ["geometric_fact_for_retrieval"] = FirstNonEmpty(JsonNodeText(node), NodeString(unit, "retrieval_sentence")),
            ["mechanical_role"] = FirstNonEmpty(JoinNodeValues(unit["retrieval_semantic_roles"]), JsonNodeText(unit["inferred_functions"]), NodeString(unit, "pattern_type")),
            ["process_assembly_maintenance_semantics"] = FirstNonEmpty(JoinNodeValues(unit["retrieval_fact_tags"]), JoinNodeValues(unit["retrieval_relations"]), JsonNodeText(unit["inferred_attributes"]))
        };
    }

    private static JsonObject NormalizeGraphFactBundle(JsonObject unit)
    {
        // An existing bundle is changed in place. Only missing or blank fields are filled, so
        // values already present are kept.
        var bundle = unit["fact_bundle"] as JsonObject ?? new JsonObject();
        bundle["component_id"] = FirstNonEmpty(NodeString(bundle, "component_id"), NodeString(unit, "component_id"));
        bundle["instance_name"] = FirstNonEmpty(NodeString(bundle, "instance_name"), NodeString(unit, "instance_name"));
        bundle["review_scope"] = FirstNonEmpty(NodeString(bundle, "review_scope"), "part_design_required");
        bundle["semantic_location"] = FirstNonEmpty(NodeString(bundle, "semantic_location"), NodeString(unit, "anchor_id"));
        // evidence_refs is replaced when it is not a non-empty array. The other fields below are
        // only filled when they are missing or JSON null.
        if (bundle["evidence_refs"] is not JsonArray evidenceRefs || evidenceRefs.Count == 0)
        {
            // The clone keeps the unit's own node attached to the unit.
            bundle["evidence_refs"] = CloneNode(unit["evidence_refs"]) ?? new JsonArray();
        }
        if (bundle["image_evidence_names"] is null)
        {
            bundle["image_evidence_names"] = CloneNode(unit["image_evidence_names"]) ?? new JsonArray();
        }
        if (bundle["neighbor_evidence_refs"] is null)
        {
            bundle["neighbor_evidence_refs"] = new JsonArray();
        }
        if (bundle["roles"] is null)
        {
            bundle["roles"] = CloneNode(unit["retrieval_semantic_roles"]) ?? new JsonArray();
        }
        if (bundle["measurements"] is null)
        {
            bundle["measurements"] = CloneNode(unit["normalized_measurements"]) ?? new JsonObject();
        }
        if (bundle["uncertainties"] is null)
        {
            bundle["uncertainties"] = new JsonArray();
        }
        return bundle;
    }

    private static JsonObject BuildGraphSubgraphFromUnit(JsonObject unit)
    {
        // Falls back to "sg_" plus local_id. BuildGraphSubgraphsForLocalUnits only passes units
        // that already have a linked_subgraph_id.
        var id = FirstNonEmpty(NodeString(unit, "linked_subgraph_id"), "sg_" + NodeString(unit, "local_id"));
        return new JsonObject
        {
            ["id"] = id,
            ["component_id"] = NodeString(unit, "component_id"),
            ["pattern_type"] = NodeString(unit, "pattern_type"),
            ["primary_view"] = NodeString(unit, "primary_view"),
            ["retrieval_sentence"] = NodeString(unit, "retrieval_sentence"),
            ["roles"] = CloneNode(unit["retrieval_semantic_roles"]) ?? new JsonArray(),
            ["evidence"] = CloneNode(unit["fact_bundle"]) ?? new JsonObject(),
            ["confidence"] = 0.5,
            ["reason"] = "generated from normalized local_semantic_unit"
        };
    }

    private static JsonArray BuildGraphSubgraphsForLocalUnits(JsonArray units)
    {
        var result = new JsonArray();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var unit in units.OfType<JsonObject>())
        {
            var id = NodeString(unit, "linked_subgraph_id");
            // Units without an id are skipped. For repeated ids, compared case-insensitively, only
            // the first unit produces a subgraph.
            if (string.IsNullOrWhiteSpace(id) || !ids.Add(id)) continue;
            result.Add(BuildGraphSubgraphFromUnit(unit));
        }
        return result;
    }

    private static string StableGraphSubgraphId(string componentId, string anchorType, string anchorId)
    {
        var raw = $"{FirstNonEmpty(componentId, "component")}_{FirstNonEmpty(anchorType, "anchor")}_{anchorId}".ToLowerInvariant();
        // Runs of characters other than ASCII lowercase letters, digits, "_", "-" and CJK
        // ideographs become a single "_". For example, ("Pump A", "interface", "Bolt#3") gives
        // "sg_pump_a_interface_bolt_3".
        var safe = Regex.Replace(raw, "[^a-z0-9_\\-\\u4e00-\\u9fff]+", "_").Trim('_');
        return "sg_" + FirstNonEmpty(safe, Guid.NewGuid().ToString("N")[..8]);
    }

    private static JsonObject NormalizeCoverageAudit(JsonObject? audit, JsonArray? units)
    {
        audit ??= new JsonObject();
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (units is not null)
        {
            foreach (var unit in units.OfType<JsonObject>())
            {
                var type = NodeString(unit, "anchor_type");
                // Counts are case-insensitive, so "Part" counts as part. Types other than the four
                // written below are counted but not reported.
                if (!string.IsNullOrWhiteSpace(type)) counts[type] = counts.GetValueOrDefault(type) + 1;
            }
        }
        // Overwrites any existing counts with values recomputed from the units. When units is
        // null, all four counts are zero.
        audit["local_unit_count_by_anchor_type"] = new JsonObject
        {
            ["part"] = counts.GetValueOrDefault("part"),
            ["feature"] = counts.GetValueOrDefault("feature"),
            ["interface"] = counts.GetValueOrDefault("interface"),
            ["functional_group"] = counts.GetValueOrDefault("functional_group")
        };
        // Keeps an existing list of uncovered anchors and only creates an empty one when it is
        // missing or null.
        audit["uncovered_candidate_anchors"] ??= new JsonArray();
        return audit;
    }

    /// <summary>
    /// Round-trips through JSON text to produce a detached deep copy that can be attached under
    /// another parent.
    /// </summary>
    private static JsonNode? CloneNode(JsonNode? node) => node is null ? null : JsonNode.Parse(node.ToJsonString());

    /// <summary>
    /// Returns "" for a missing property, JSON null, or a non-string value. Numbers are not
    /// converted to text.
    /// </summary>
    private static string NodeString(JsonObject obj, string property) =>
        obj.TryGetPropertyValue(property, out var node) && node is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    /// <summary>
    /// Array items are joined with the full-width "；", and blank items are dropped.
    /// </summary>
    private static string JoinNodeValues(JsonNode? node) =>
        node is JsonArray array ? string.Join("；", array.Select(JsonNodeText).Where(value => !string.IsNullOrWhiteSpace(value))) : JsonNodeText(node);

    private static string JsonNodeText(JsonNode? node)
    {
        if (node is null) return "";
        if (node is JsonValue value && value.TryGetValue<string>(out var text)) return text;
        if (node is JsonArray array) return string.Join("；", array.Select(JsonNodeText).Where(value => !string.IsNullOrWhiteSpace(value)));
        // Objects, numbers and booleans are serialized with MechanicalJsonOptions.Default. Nested
        // arrays are flattened recursively by the line above.
        return node.ToJsonString(MechanicalJsonOptions.Default);
    }
}
