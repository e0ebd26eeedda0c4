/*
 * Builds JSON contexts that pair tolerance annotations parsed from drawing files with cylindrical
 * contact interfaces read from a 3D section report. BuildExternalCylindricalInterfaces keeps the
 * report's cylinder-to-cylinder contacts that have a positive radius, groups them by component
 * pair and rounded diameter, and attaches function matches and a connection assessment to each
 * group. BuildToleranceAssessmentContext matches each annotation's diameter against those groups,
 * scores the matches by ownership overlap, labels the binding, and lists groups that no annotation
 * bound as a best match. BuildAssemblyFunctionContext reuses the same cylindrical groups next to
 * planar profiles, and every candidate verdict here starts as needs_review.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed partial class DrawingAssemblyDiagnosticService
{
    private JsonNode BuildToleranceAssessmentContext(string dwgDir, string mechanicalDir, DrawingOwnershipData ownershipData)
    {
        // The annotation objects in this collection are changed in place below (ownership_binding
        // is added), so the copy emitted under parsed_dwg_tolerance_annotations carries those
        // bindings too.
        var parsed = ReadParsedToleranceAnnotations(dwgDir);
        var external3d = BuildExternalCylindricalInterfaces(mechanicalDir);
        // If the report gave no usable group array this is empty, so every annotation ends as
        // no_3d_diameter_match and the unannotated list stays empty.
        var interfaces = external3d["interface_groups"] as JsonArray ?? new JsonArray();
        var candidates = new JsonArray();
        // Holds only the ids of best-scoring matches across all annotations; a group that matched
        // some annotation only at a lower score still counts as unannotated later.
        var matchedInterfaceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var annotation in parsed.OfType<JsonObject>())
        {
            var ownership = BuildAnnotationOwnershipBinding(annotation, ownershipData.Samples);
            annotation["ownership_binding"] = ownership;
            var nominal = JsonDouble(annotation["interface_diameter_mm"]);
            var matches = new List<(JsonObject Item, double Score, int OwnershipMatches)>();
            // An annotation without a positive diameter collects no matches and falls through to
            // no_3d_diameter_match.
            if (nominal.HasValue && nominal.Value > 0)
            {
                // The window is 0.1% of nominal with a 0.05 mm floor: for 20 mm, 0.02 is raised to
                // 0.05, so 20.04 matches and 20.06 does not; for 120 mm the window is 0.12.
                var tolerance = Math.Max(0.05, nominal.Value * 0.001);
                foreach (var item in interfaces.OfType<JsonObject>())
                {
                    var interfaceNominal = JsonDouble(item["diameter_mm"]);
                    if (!interfaceNominal.HasValue || Math.Abs(interfaceNominal.Value - nominal.Value) > tolerance)
                    {
                        continue;
                    }

                    var ownershipMatches = CountOwnershipMatches(ownership, item);
                    // The base score of 0.5 is for the diameter match alone, and each ownership
                    // side match adds 0.25, so two matches give 1.0. The score grows linearly with
                    // the count, so equal scores mean equal counts.
                    var score = 0.5 + ownershipMatches * 0.25;
                    matches.Add((item, score, ownershipMatches));
                }
            }

            // DefaultIfEmpty keeps Max from throwing when nothing matched; a best score of 0 then
            // selects no entries because every real score is at least 0.5.
            var bestScore = matches.Select(item => item.Score).DefaultIfEmpty(0).Max();
            // Ties are taken within 0.0001 and sorted by group id so that bestMatches[0] is
            // deterministic. All tied entries share one ownership count, so the status switch can
            // check only the first entry.
            var bestMatches = matches.Where(item => Math.Abs(item.Score - bestScore) < 0.0001).OrderBy(item => JsonString(item.Item["interface_group_id"]), StringComparer.OrdinalIgnoreCase).ToList();
            var relatedInterfaces = new JsonArray();
            // Every diameter match is listed, not only the best. The descending sort is stable, so
            // tied matches keep the interface array order.
            foreach (var match in matches.OrderByDescending(item => item.Score))
            {
                // The group is cloned so the binding fields added for this annotation do not leak
                // into the shared group objects, which other annotations reuse and which are
                // emitted under cylindrical_3d_interfaces.
                var related = (match.Item.DeepClone() as JsonObject) ?? new JsonObject();
                related["binding_score"] = match.Score;
                related["ownership_component_match_count"] = match.OwnershipMatches;
                related["ownership_matched_sides"] = BuildOwnershipMatchedSides(ownership, match.Item);
                // Compares against the original group objects, not the clones, so reference
                // equality identifies the best entries.
                related["is_best_binding_candidate"] = bestMatches.Any(best => ReferenceEquals(best.Item, match.Item));
                relatedInterfaces.Add(related);
            }

            foreach (var match in bestMatches)
            {
                var id = JsonString(match.Item["interface_group_id"]);
                // Groups with a blank id cannot be recorded as bound and will therefore appear in
                // the unannotated list.
                if (!string.IsNullOrWhiteSpace(id))
                {
                    matchedInterfaceIds.Add(id);
                }
            }

            // For example, one best match with an ownership count of 2 gives
            // matched_by_diameter_and_drawing_ownership, and two tied matches with a count of 0
            // give ambiguous_multiple_interface_groups.
            var bindingStatus = bestMatches.Count switch
            {
                0 => "no_3d_diameter_match",
                1 when bestMatches[0].OwnershipMatches > 0 => "matched_by_diameter_and_drawing_ownership",
                1 => "matched_one_interface_group_by_diameter_only",
                _ when bestMatches[0].OwnershipMatches > 0 => "ambiguous_after_diameter_and_ownership_match",
                _ => "ambiguous_multiple_interface_groups"
            };

            // Each annotation yields exactly one candidate, including annotations without any
            // diameter match.
            candidates.Add(new JsonObject
            {
                ["candidate_id"] = "tolerance_" + JsonString(annotation["handle"]),
                ["dwg_annotation"] = annotation.DeepClone(),
                ["related_3d_interfaces"] = relatedInterfaces,
                ["binding_status"] = bindingStatus,
                ["binding_basis"] = "nominal diameter plus dimension definition-point/component ownership; B-rep face ids and location signatures are retained for final interface identity checking",
                ["expected_fit_intent"] = "must_be_inferred_from_bound_interface_function_and_knowledge_not_from_contact_alone",
                ["allowed_verdicts"] = new JsonArray("correct", "incorrect", "missing", "needs_review"),
                ["preliminary_verdict"] = "needs_review"
            });
        }

        var missing = new JsonArray();
        // For example, if group 002 appears only as a lower-scored alternative for an annotation
        // whose best match was 001, group 002 is still emitted here.
        foreach (var item in interfaces.OfType<JsonObject>())
        {
            var id = JsonString(item["interface_group_id"]);
            if (!matchedInterfaceIds.Contains(id))
            {
                missing.Add(new JsonObject
                {
                    ["candidate_id"] = "missing_tolerance_" + id,
                    ["related_3d_interface"] = item.DeepClone(),
                    ["candidate_kind"] = "cylindrical_interface_without_nominally_matching_dwg_tolerance",
                    ["preliminary_verdict"] = "needs_review",
                    ["missing_rule"] = "Do not call this missing until interface function and drawing-scope knowledge prove that a fit/tolerance annotation is required."
                });
            }
        }

        // The full interface report is embedded whole, so the group objects appear both here and,
        // as clones, inside each candidate's related_3d_interfaces.
        return new JsonObject
        {
            ["schema"] = "agent4.drawing_assembly.tolerance_assessment_context.v1",
            ["dwg_source_dir"] = dwgDir,
            ["mechanical_source_dir"] = mechanicalDir,
            ["policy"] = new JsonArray(
                "Never infer an exact fit designation from contact geometry alone.",
                "A correct/incorrect verdict requires a reliable 3D interface/function, nominal-size, DWG-annotation and knowledge-rule evidence chain.",
                "Keep multiple same-diameter interface matches explicit and return needs_review unless other evidence resolves ownership.",
                "Internal contacts excluded by the source 3D external-interface report must not be reintroduced."),
            ["drawing_ownership_source"] = ownershipData.Summary.DeepClone(),
            ["parsed_dwg_tolerance_annotations"] = parsed,
            ["cylindrical_3d_interfaces"] = external3d,
            ["tolerance_candidates"] = candidates,
            ["unannotated_interface_candidates"] = missing
        };
    }

    /// <summary>
    /// Returns the same key shape whether it succeeds or fails, so callers can always read
    /// interface_groups. The fallback is returned when the directory or report is absent, when the
    /// contact array is missing, or when reading throws.
    /// </summary>
    private JsonObject BuildExternalCylindricalInterfaces(string dir)
    {
        var fallback = new JsonObject
        {
            ["available"] = false,
            ["source_report"] = "",
            ["contact_count"] = 0,
            ["interface_group_count"] = 0,
            ["interface_groups"] = new JsonArray()
        };
        // A missing directory is a normal case and returns the fallback without an error key.
        if (!Directory.Exists(dir))
        {
            return fallback;
        }

        var reportPath = ResolveSectionReportPath(dir);
        if (string.IsNullOrWhiteSpace(reportPath))
        {
            return fallback;
        }

        try
        {
            using var parsed = JsonDocument.Parse(File.ReadAllText(reportPath));
            // The property lookup ignores case, and a property that is not an array is treated the
            // same as a missing one.
            if (!TryGetPropertyIgnoreCase(parsed.RootElement, "AssemblyFaceContacts", out var contactsElement) || contactsElement.ValueKind != JsonValueKind.Array)
            {
                return fallback;
            }

            var contacts = new List<JsonObject>();
            foreach (var contact in contactsElement.EnumerateArray())
            {
                var kindA = ReadJsonString(contact, "FaceKindA");
                var kindB = ReadJsonString(contact, "FaceKindB");
                // Both faces must be cylinders; a cylinder touching a plane is skipped.
                if (!string.Equals(kindA, "cylinder", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(kindB, "cylinder", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var radiusA = ReadJsonDouble(contact, "RadiusAmm");
                var radiusB = ReadJsonDouble(contact, "RadiusBmm");
                // Radius A is preferred when positive, otherwise radius B. For example, A missing
                // and B = 10 gives radius 10 and diameter 20. A contact with neither positive is
                // dropped.
                var radius = radiusA.HasValue && radiusA.Value > 0 ? radiusA : radiusB;
                if (!radius.HasValue || radius.Value <= 0)
                {
                    continue;
                }

                contacts.Add(new JsonObject
                {
                    ["contact_id"] = ReadJsonString(contact, "Id"),
                    ["contact_kind"] = ReadJsonString(contact, "ContactKind"),
                    ["component_a"] = ReadJsonString(contact, "ComponentA"),
                    ["component_b"] = ReadJsonString(contact, "ComponentB"),
                    ["face_a"] = ReadJsonInt(contact, "FaceA"),
                    ["face_b"] = ReadJsonInt(contact, "FaceB"),
                    ["surface_process_role_a"] = ReadJsonString(contact, "SurfaceProcessRoleA"),
                    ["surface_process_role_b"] = ReadJsonString(contact, "SurfaceProcessRoleB"),
                    ["radius_mm"] = radius,
                    ["diameter_mm"] = radius * 2,
                    ["gap_mm"] = ReadJsonDouble(contact, "GapMm"),
                    ["confidence"] = ReadJsonDouble(contact, "Confidence"),
                    ["verification_status"] = ReadJsonString(contact, "VerificationStatus"),
                    ["evidence"] = ReadJsonString(contact, "Evidence"),
                    ["center_a_mm"] = ReadJsonNode(contact, "CenterA"),
                    ["center_b_mm"] = ReadJsonNode(contact, "CenterB"),
                    ["axis_a"] = ReadJsonNode(contact, "AxisA"),
                    ["axis_b"] = ReadJsonNode(contact, "AxisB"),
                    ["bbox_a_mm"] = ReadJsonNode(contact, "BBoxA"),
                    ["bbox_b_mm"] = ReadJsonNode(contact, "BBoxB")
                });
            }

            // Function descriptions are read once and reused for every group.
            var functions = ReadInterfaceSemanticUnits(dir);
            var groups = contacts
                .GroupBy(contact =>
                {
                    // The key is component A, then component B, then the diameter rounded to three
                    // decimals in invariant culture, so 19.9996 and 20.0004 both become "20".
                    // Swapping A and B gives a different key and a separate group.
                    return string.Join("|", [
                        JsonString(contact["component_a"]),
                        JsonString(contact["component_b"]),
                        (JsonDouble(contact["diameter_mm"]) ?? 0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
                    ]);
                }, StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var interfaceGroups = new JsonArray();
            for (var i = 0; i < groups.Count; i++)
            {
                var records = groups[i].ToList();
                // Groups are never empty, so the first record is always present. Its raw diameter
                // stands for the group even though other records may differ from it below the
                // rounding.
                var representative = records[0];
                var contactIds = records.Select(item => JsonString(item["contact_id"])).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var functionMatches = MatchInterfaceFunctions(
                    functions,
                    JsonString(representative["component_a"]),
                    JsonString(representative["component_b"]),
                    contactIds);
                var connectionAssessment = BuildConnectionAssessment(
                    dir,
                    JsonString(representative["component_a"]),
                    JsonString(representative["component_b"]),
                    functionMatches);
                interfaceGroups.Add(new JsonObject
                {
                    ["interface_group_id"] = $"cyl_interface_{i + 1:000}",
                    ["component_a"] = representative["component_a"]?.DeepClone(),
                    ["component_b"] = representative["component_b"]?.DeepClone(),
                    ["diameter_mm"] = representative["diameter_mm"]?.DeepClone(),
                    ["radius_mm"] = representative["radius_mm"]?.DeepClone(),
                    ["contact_record_count"] = records.Count,
                    ["contact_ids"] = new JsonArray(records.Select(item => (JsonNode?)JsonValue.Create(JsonString(item["contact_id"]))).ToArray()),
                    ["face_pairs"] = new JsonArray(records.Select(item => (JsonNode)new JsonObject
                    {
                        // Nodes are cloned because each one already belongs to a contact object,
                        // and a System.Text.Json node cannot be attached to two parents.
                        ["face_a"] = item["face_a"]?.DeepClone(),
                        ["face_b"] = item["face_b"]?.DeepClone(),
                        ["center_a_mm"] = item["center_a_mm"]?.DeepClone(),
                        ["center_b_mm"] = item["center_b_mm"]?.DeepClone(),
                        ["axis_a"] = item["axis_a"]?.DeepClone(),
                        ["axis_b"] = item["axis_b"]?.DeepClone(),
                        ["bbox_a_mm"] = item["bbox_a_mm"]?.DeepClone(),
                        ["bbox_b_mm"] = item["bbox_b_mm"]?.DeepClone(),
                        ["surface_process_role_a"] = item["surface_process_role_a"]?.DeepClone(),
                        ["surface_process_role_b"] = item["surface_process_role_b"]?.DeepClone()
                    }).ToArray()),
                    ["max_contact_confidence"] = records.Select(item => JsonDouble(item["confidence"]) ?? 0).DefaultIfEmpty(0).Max(),
                    ["interface_function_descriptions"] = functionMatches,
                    ["function_binding_status"] = functionMatches.Count > 0 ? "available" : "not_found",
                    ["connection_assessment"] = connectionAssessment,
                    ["drawing_requirement_intent"] = new JsonObject
                    {
                        ["fit_intent"] = "derive_from_interface_function_connection_assessment_and_knowledge",
                        ["surface_finish_intent"] = "derive_per_participating_face_from_motion_load_sealing_and_assembly_method",
                        ["exact_value_policy"] = "do_not_invent_exact_fit_or_roughness_without_retrieved_rule"
                    }
                });
            }

            return new JsonObject
            {
                ["available"] = true,
                ["source_report"] = reportPath,
                ["contact_count"] = contacts.Count,
                ["interface_group_count"] = interfaceGroups.Count,
                ["interface_groups"] = interfaceGroups,
                ["source_scope_note"] = "Uses the selected report as-is; source-side external/internal filtering is preserved."
            };
        }
        catch (Exception ex)
        {
            // Any failure discards the contacts collected so far and returns the fallback with the
            // exception message under error.
            fallback["error"] = ex.Message;
            return fallback;
        }
    }

    private JsonObject BuildAssemblyFunctionContext(string dir)
    {
        // This builds the cylindrical report again from the directory rather than sharing the
        // tolerance context's result, so the group ids come from the same sorted grouping.
        var cylinders = BuildExternalCylindricalInterfaces(dir);
        var planes = BuildPlanarInterfaceProfiles(dir);
        return new JsonObject
        {
            ["schema"] = "agent4.assembly_function_context.v1",
            ["source_dir"] = dir,
            ["layer_separation_policy"] = new JsonArray(
                "component_function_profiles describe whole-component purpose only.",
                "interface_function_profiles describe one physical contact/interface location only.",
                "connection_assessments decide how the pair is retained or allowed to move and must inspect the whole assembly.",
                "drawing_requirement_intent is downstream input for tolerance and roughness knowledge retrieval, not an exact value guessed from geometry."),
            ["component_function_profiles"] = ReadComponentFunctionProfiles(dir),
            ["interface_function_profiles"] = new JsonObject
            {
                ["cylindrical"] = cylinders["interface_groups"]?.DeepClone() ?? new JsonArray(),
                ["planar"] = planes
            },
            ["connection_analysis_policy"] = new JsonArray(
                "Geometric contact alone does not determine clearance, transition or interference fit.",
                "Check intended relative motion, load/torque transfer, axial and circumferential retention, disassembly intent and all alternative positive-retention mechanisms.",
                "not_observed is not equivalent to absent; unresolved whole-assembly evidence requires needs_review.")
        };
    }
}
