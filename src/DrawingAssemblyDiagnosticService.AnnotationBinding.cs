/*
 * Turns parsed drawing annotations into evidence linking each annotation to nearby components and
 * to 3D assembly interfaces. BuildRoughnessAssessmentContext reads roughness.json and gives each
 * annotation an ownership binding, which ranks components by distance from the annotation's
 * reference points to ownership samples. It then keeps the interface groups whose component_a or
 * component_b matches a non-low-confidence owner, lists the matching sides with their face
 * references, and reports interfaces that no annotation reached. ReadParsedToleranceAnnotations is
 * a separate reader that fills in location fields missing from tolerance entries using
 * dimensions.json entries with the same handle.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Path = System.IO.Path;
using Agent4.Api;

internal sealed partial class DrawingAssemblyDiagnosticService
{
    /// <summary>
    /// Blank input or the literal text null gives an empty string. If a name= field starts the text
    /// or follows a semicolon, its value up to the next semicolon is returned trimmed; otherwise
    /// the whole input is returned trimmed. For example, "id=7; name=Shaft ;x=1" yields "Shaft".
    /// </summary>
    private static string ExtractOwnershipComponentName(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw.Equals("null", StringComparison.OrdinalIgnoreCase))
            return "";
        var match = Regex.Match(raw, @"(?:^|;)\s*name=(?<name>[^;]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match.Success ? match.Groups["name"].Value.Trim() : raw.Trim();
    }

    /// <summary>
    /// Scores each component as its best reference-point/sample pair, using Euclidean distance plus
    /// the point's penalty. Only scores of 20 or less are kept, sorted ascending and capped at 6.
    /// The reported distance_mm is the raw distance, but the confidence band uses the penalised
    /// score.
    /// </summary>
    private JsonObject BuildAnnotationOwnershipBinding(
        JsonObject annotation, IReadOnlyList<DrawingOwnershipSample> samples)
    {
        var referencePoints = new List<DrawingReferencePoint>();
        // Keys that are absent or not numeric pairs are skipped. On equal scores the stable sort
        // favours points added earlier, so key order acts as a tie-breaker.
        foreach (var key in new[] { "xline1_point", "xline2_point", "center", "chord_point",
                                    "dim_line_point", "insertion_point", "text_position" })
        {
            // text_position carries a 5 mm penalty. A sample 5 mm from the text therefore scores
            // 10, which exceeds 8 and is rated low.
            if (TryReadPoint(annotation[key], out var x, out var y))
                referencePoints.Add(new DrawingReferencePoint(key, x, y, key == "text_position" ? 5.0 : 0.0));
        }

        // The bounding-box centre is used only when no explicit point was read, and only when all
        // four edges are numeric. It gets the same 5 mm penalty as text_position.
        if (referencePoints.Count == 0 && annotation["bbox"] is JsonObject bbox)
        {
            var minX = JsonDouble(bbox["min_x"]); var minY = JsonDouble(bbox["min_y"]);
            var maxX = JsonDouble(bbox["max_x"]); var maxY = JsonDouble(bbox["max_y"]);
            if (minX is not null && minY is not null && maxX is not null && maxY is not null)
                referencePoints.Add(new DrawingReferencePoint("bbox_center",
                    (minX.Value + maxX.Value) / 2,
                    (minY.Value + maxY.Value) / 2,
                    5.0));
        }

        // Grouping ignores case, so samples named "Shaft" and "SHAFT" compete as one component
        // under the first-seen spelling.
        var ownerCandidates = samples.GroupBy(s => s.ComponentName, StringComparer.OrdinalIgnoreCase)
            .Select(ownerGroup =>
            {
                // Every reference point is paired with every sample of this component. With no
                // reference points, FirstOrDefault returns null and the component is dropped by
                // the filter below.
                var best = referencePoints
                    .SelectMany(point => ownerGroup.Select(sample => new
                    {
                        point,
                        sample,
                        rawDistance = Math.Sqrt(Math.Pow(point.XMm - sample.XMm, 2) + Math.Pow(point.YMm - sample.YMm, 2))
                    }))
                    .OrderBy(a => a.rawDistance + a.point.PenaltyMm)
                    .Select(a => new
                    {
                        point = a.point,
                        sample = a.sample,
                        rawDistance = a.rawDistance,
                        scoreDistance = a.rawDistance + a.point.PenaltyMm
                    })
                    .FirstOrDefault();
                return best == null ? null : new
                {
                    Component = ownerGroup.Key,
                    Point = best.point,
                    Sample = best.sample,
                    RawDistance = best.rawDistance,
                    ScoreDistance = best.scoreDistance
                };
            })
            .Where(item => item != null && item.ScoreDistance <= 20)
            .OrderBy(item => item!.ScoreDistance)
            .Take(6)
            .ToList();

        // Status checks run in a fixed order: missing samples win over a missing position, which
        // wins over finding no owner within 20 mm.
        return new JsonObject
        {
            ["status"] = samples.Count == 0
                ? "ownership_data_unavailable"
                : referencePoints.Count == 0
                    ? "annotation_position_unavailable"
                    : ownerCandidates.Count == 0 ? "no_nearby_owner" : "owner_candidates_found",
            ["reference_points"] = new JsonArray(referencePoints
                .Select(point => (JsonNode)new JsonObject
                {
                    ["kind"] = point.Kind,
                    ["x_mm"] = point.XMm,
                    ["y_mm"] = point.YMm
                }).ToArray()),
            ["owner_candidates"] = new JsonArray(ownerCandidates.Select(item =>
            {
                // Confidence bands use the penalised score: 3 or less is high, 8 or less is
                // medium, and up to 20 is low. Callers below ignore low-confidence entries when
                // matching interfaces.
                return (JsonNode)new JsonObject
                {
                    ["component_name"] = item!.Component,
                    ["distance_mm"] = Math.Round(item.RawDistance, 3),
                    ["reference_point_kind"] = item.Point.Kind,
                    ["nearest_sample_x_mm"] = item.Sample.XMm,
                    ["nearest_sample_y_mm"] = item.Sample.YMm,
                    ["confidence"] = item.ScoreDistance <= 3 ? "high" : item.ScoreDistance <= 8 ? "medium" : "low"
                };
            }).ToArray()),
            ["face_binding_limit"] =
                "Ownership binds a drawing location to a component. Exact face identity still requires diameter and B-rep location/projection evidence."
        };
    }

    /// <summary>
    /// Returns 0, 1 or 2, counting how many of the interface's two components appear among the
    /// non-low-confidence owners. One owner can satisfy both sides if both component names match
    /// it. A binding without an owner_candidates array counts as 0.
    /// </summary>
    private static int CountOwnershipMatches(JsonObject ownershipBinding, JsonObject interfaceGroup)
    {
        if (ownershipBinding["owner_candidates"] is not JsonArray owners)
            return 0;

        var componentA = JsonString(interfaceGroup["component_a"]);
        var componentB = JsonString(interfaceGroup["component_b"]);
        var matchedA = false;
        var matchedB = false;

        foreach (var node in owners.OfType<JsonObject>())
        {
            var confidence = JsonString(node["confidence"]);
            if (confidence == "low")
                continue;

            var owner = JsonString(node["component_name"]);
            matchedA |= ComponentNamesMatch(owner, componentA);
            matchedB |= ComponentNamesMatch(owner, componentB);
        }

        return (matchedA ? 1 : 0) + (matchedB ? 1 : 0);
    }

    /// <summary>
    /// Emits one entry per side (a, then b) that has at least one non-low matching owner. Each
    /// entry carries that side's distinct face references from face_pairs and copies of the owner
    /// evidence.
    /// </summary>
    private static JsonArray BuildOwnershipMatchedSides(
        JsonObject ownershipBinding, JsonObject interfaceGroup)
    {
        var result = new JsonArray();
        if (ownershipBinding["owner_candidates"] is not JsonArray owners)
            return result;

        foreach (var side in new[] { "a", "b" })
        {
            var component = JsonString(interfaceGroup["component_" + side]);
            var ownerMatches = owners.OfType<JsonObject>()
                .Where(owner => JsonString(owner["confidence"]) != "low"
                    && ComponentNamesMatch(JsonString(owner["component_name"]), component))
                .ToList();
            if (ownerMatches.Count == 0)
                continue;

            var faceRefs = new JsonArray();
            if (interfaceGroup["face_pairs"] is JsonArray pairs)
                foreach (var pair in pairs.OfType<JsonObject>())
                {
                    // Faces are compared through JsonString to drop repeats. Each face is cloned
                    // because a JsonNode can belong to only one parent, and the original stays in
                    // the interface's face_pairs.
                    var face = pair["face_" + side];
                    if (face is not null && !faceRefs.Any(existing => JsonString(existing) == JsonString(face)))
                        faceRefs.Add(face.DeepClone());
                }

            result.Add(new JsonObject
            {
                ["side"] = side,
                ["component"] = component,
                ["face_refs"] = faceRefs,
                ["owner_evidence"] = new JsonArray(ownerMatches.Select(owner => (JsonNode)owner.DeepClone()).ToArray())
            });
        }
        return result;
    }

    /// <summary>
    /// Cylindrical profiles are gathered first, then planar ones, so each annotation lists matching
    /// interfaces in that order.
    /// </summary>
    private JsonObject BuildRoughnessAssessmentContext(
        string dwgDir, JsonNode assemblyFunctionContext,
        DrawingOwnershipData ownershipData)
    {
        var roughness = ReadParsedRoughnessAnnotations(dwgDir);
        var interfaces = new List<JsonObject>();
        if (assemblyFunctionContext["interface_function_profiles"]?["cylindrical"] is JsonArray cylindrical)
            interfaces.AddRange(cylindrical.OfType<JsonObject>());
        if (assemblyFunctionContext["interface_function_profiles"]?["planar"] is JsonArray planar)
            interfaces.AddRange(planar.OfType<JsonObject>());
        var candidates = new JsonArray();
        var matchedInterfaceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var annotation in roughness.OfType<JsonObject>())
        {
            // The binding is stored on the annotation itself. This mutates the objects in the
            // roughness array, which is returned unchanged under parsed_dwg_roughness_annotations,
            // and it must happen before the clone below so the candidate's copy includes the
            // binding.
            var binding = BuildAnnotationOwnershipBinding(annotation, ownershipData.Samples);
            annotation["ownership_binding"] = binding;
            var matching = new JsonArray();
            foreach (var candidate in interfaces)
            {
                var ownershipMatchCount = CountOwnershipMatches(binding, candidate);
                if (ownershipMatchCount == 0)
                    continue;

                // The interface node is cloned before extra fields are added, so the original in
                // assemblyFunctionContext is neither re-parented nor changed.
                var item = candidate.DeepClone() as JsonObject ?? new JsonObject();
                item["ownership_component_match_count"] = ownershipMatchCount;
                item["target_face_side_candidates"] = BuildOwnershipMatchedSides(binding, candidate);
                matching.Add(item);
                matchedInterfaceIds.Add(JsonString(candidate["interface_group_id"]));
            }

            // An annotation whose scope is global_unspecified_surfaces gets the global status even
            // if it matched interfaces. Otherwise, exactly one match is reported as matched and
            // two or more as ambiguous.
            var globalSurfaceScope = JsonString(annotation["scope"]) == "global_unspecified_surfaces";
            candidates.Add(new JsonObject
            {
                ["candidate_id"] = "roughness_" + JsonString(annotation["handle"]),
                ["dwg_annotation"] = annotation.DeepClone(),
                ["related_3d_interfaces"] = matching,
                ["binding_status"] = globalSurfaceScope
                    ? "global_default_not_face_specific"
                    : matching.Count == 1 ? "matched_one_interface_by_ownership"
                    : matching.Count > 1 ? "ambiguous_multiple_interfaces_on_owned_component"
                    : "no_interface_binding",
                ["assessment_rule"] =
                    "Judge each participating face separately from interface motion/load/sealing/assembly function and retrieved surface-finish knowledge."
            });
        }

        // Interfaces that no roughness annotation matched by ownership are listed as needing
        // review. Matching of interface ids ignores case.
        var unannotated = new JsonArray();
        foreach (var candidate in interfaces)
        {
            var id = JsonString(candidate["interface_group_id"]);
            if (matchedInterfaceIds.Contains(id))
                continue;
            unannotated.Add(new JsonObject
            {
                ["candidate_id"] = "missing_roughness_" + id,
                ["related_3d_interface"] = candidate.DeepClone(),
                ["preliminary_verdict"] = "needs_review",
                ["missing_rule"] =
                    "Do not call this missing until the interface function, machining role, drawing scope and global roughness note are checked."
            });
        }

        return new JsonObject
        {
            ["schema"] = "agent4.drawing_assembly.roughness_assessment_context.v1",
            ["policy"] = new JsonArray(
                "Roughness is a per-surface requirement; the two faces of one contact may require different values.",
                "Use interface function, relative motion, load transfer, sealing and assembly method before retrieving an expected Ra/Rz range.",
                "A global '其余' note does not automatically satisfy critical mating, bearing, sliding, sealing or interference-fit surfaces.",
                "Exact Ra/Rz values require a retrieved rule; geometry alone supplies intent, not the final number."),
            ["drawing_ownership_source"] = ownershipData.Summary.DeepClone(),
            ["parsed_dwg_roughness_annotations"] = roughness,
            ["roughness_candidates"] = candidates,
            ["unannotated_interface_surface_candidates"] = unannotated
        };
    }

    /// <summary>
    /// A missing file or a non-array root yields an empty array. An exception appends an error
    /// entry after any annotations already added.
    /// </summary>
    private JsonArray ReadParsedRoughnessAnnotations(string dir)
    {
        var result = new JsonArray();
        var path = Path.Combine(dir, "roughness.json");
        if (!File.Exists(path))
            return result;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.ValueKind != JsonValueKind.Array)
                return result;
            foreach (var item in document.RootElement.EnumerateArray())
            {
                var text = ReadJsonString(item, "text");
                // Matches R followed by a, z or max, then a number that may use a comma decimal
                // separator. For example, "Ra 3,2" gives parameter "Ra" and value 3.2, and "rz6.3"
                // gives "Rz" and 6.3. When there is no match, both fields are null.
                var match = Regex.Match(text,
                    @"\bR(?<parameter>a|z|max)\s*(?<value>\d+(?:[.,]\d+)?)",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                var node = new JsonObject
                {
                    ["handle"] = ReadJsonString(item, "handle"),
                    ["object_name"] = ReadJsonString(item, "object_name"),
                    ["text"] = text,
                    ["raw_text"] = ReadJsonString(item, "raw_text"),
                    ["parameter"] = match.Success ? "R" + match.Groups["parameter"].Value : null,
                    ["value_um"] = match.Success &&
                                   double.TryParse(match.Groups["value"].Value.Replace(',', '.'),
                                                   NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                                   ? value : null,
                    ["scope"] = text.Contains("其余", StringComparison.OrdinalIgnoreCase)
                        ? "global_unspecified_surfaces"
                        : "specific_or_unknown_surface"
                };
                // Location fields are copied as raw JSON using case-insensitive property lookup,
                // so TryReadPoint and the bbox reader can use them later.
                foreach (var key in new[] { "insertion_point", "text_position", "bbox" })
                    if (TryGetPropertyIgnoreCase(item, key, out var property))
                        node[key] = JsonNode.Parse(property.GetRawText());
                result.Add(node);
            }
        }
        catch (Exception ex)
        {
            result.Add(new JsonObject { ["source_path"] = path, ["error"] = ex.Message });
        }
        return result;
    }

    /// <summary>
    /// Needs an array of at least two numeric values; extra elements such as a z value are ignored.
    /// On failure both outputs stay 0 and false is returned.
    /// </summary>
    private static bool TryReadPoint(JsonNode node, out double x, out double y)
    {
        x = y = 0;
        if (node is not JsonArray array || array.Count < 2)
            return false;
        var px = JsonDouble(array[0]);
        var py = JsonDouble(array[1]);
        if (px is null || py is null)
            return false;
        x = px.Value;
        y = py.Value;
        return true;
    }

    /// <summary>
    /// Each entry's text, raw text, measurement and object name go through
    /// DimensionalToleranceParser, and the serialized result is then tagged with handle,
    /// object_name and source_index. A missing file or a non-array root yields an empty array, and
    /// an exception appends a parse_error entry after the entries already read.
    /// </summary>
    private JsonArray ReadParsedToleranceAnnotations(string dir)
    {
        var result = new JsonArray();
        var path = Path.Combine(dir, "dimensional-tolerances.json");
        if (!File.Exists(path))
            return result;
        try
        {
            // The dimension lookup is built before the main file is parsed, so every entry can
            // fall back to it by handle.
            var dimensionsByHandle = ReadDimensionLocationsByHandle(dir);
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.ValueKind != JsonValueKind.Array)
                return result;
            foreach (var item in document.RootElement.EnumerateArray())
            {
                var text = ReadJsonString(item, "text");
                var rawText = ReadJsonString(item, "raw_text");
                var measurement = ReadJsonDouble(item, "measurement");
                var objectName = ReadJsonString(item, "object_name");
                var tolerance = JsonSerializer.SerializeToNode(
                    DimensionalToleranceParser.Parse(text, rawText, measurement, objectName),
                    JsonOptions) as JsonObject ?? new JsonObject();
                tolerance["handle"] = ReadJsonString(item, "handle");
                tolerance["object_name"] = objectName;
                tolerance["source_index"] = ReadJsonInt(item, "index");
                var handle = ReadJsonString(item, "handle");
                foreach (var key in new[] { "text_position", "xline1_point", "xline2_point", "dim_line_point",
                                            "center", "chord_point", "bbox" })
                {
                    // A location stored on the tolerance entry takes precedence. Otherwise the
                    // value is taken from the dimensions.json entry with the same handle, and if
                    // neither has the key it stays absent.
                    if (TryGetPropertyIgnoreCase(item, key, out var value))
                        tolerance[key] = JsonNode.Parse(value.GetRawText());
                    else if (dimensionsByHandle.TryGetValue(handle, out var dimension) &&
                             TryGetPropertyIgnoreCase(dimension, key, out var dimensionValue))
                        tolerance[key] = JsonNode.Parse(dimensionValue.GetRawText());
                }
                result.Add(tolerance);
            }
        }
        catch (Exception ex)
        {
            result.Add(new JsonObject { ["parse_error"] = ex.Message, ["source_path"] = path });
        }
        return result;
    }

    /// <summary>
    /// Maps handle to the dimension entry, ignoring case. Blank handles are skipped, and a repeated
    /// handle keeps its last entry.
    /// </summary>
    private static Dictionary<string, JsonElement> ReadDimensionLocationsByHandle(string dir)
    {
        var result = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        var path = Path.Combine(dir, "dimensions.json");
        if (!File.Exists(path))
            return result;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (document.RootElement.ValueKind != JsonValueKind.Array)
                return result;
            foreach (var item in document.RootElement.EnumerateArray())
            {
                var handle = ReadJsonString(item, "handle");
                if (!string.IsNullOrWhiteSpace(handle))
                    result[handle] = item.Clone();
            }
        }
        catch
        {
            // dimensions.json is optional enrichment; tolerance parsing should remain usable.
        }
        return result;
    }
}
