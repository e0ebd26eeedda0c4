/*
 * Builds JSON evidence about an assembly's components and their contacts from report files found
 * near a directory, for use in drawing diagnostics. Component function profiles and planar face
 * contacts are read into flat JSON records. Each planar contact is paired with matching interface
 * function texts and a connection assessment. That assessment combines keyword hints with mate and
 * fastener evidence gathered from every nearby section report. A separate path loads
 * sheet-position ownership samples from a JSONL grid file and summarises them per component. Read
 * or parse failures mostly become an "error" entry in the result or are skipped, so callers still
 * get a result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed partial class DrawingAssemblyDiagnosticService
{
/// <summary>
/// Returns one record per entry in the "components" array of the introductions file. It returns an
/// empty array when the file is absent or has no such array.
/// </summary>
private JsonArray ReadComponentFunctionProfiles(string dir)
{
    var array = new JsonArray();
    var path = ResolveMechanicalContextFile(dir, "component_function_introductions.json");
    if (!File.Exists(path))
    {
        return array;
    }

    try
    {
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        if (!TryGetPropertyIgnoreCase(document.RootElement, "components", out var components) || components.ValueKind != JsonValueKind.Array)
        {
            return array;
        }

        foreach (var component in components.EnumerateArray())
        {
            // A missing "selected_profile" leaves a default JsonElement whose ValueKind is
            // Undefined, so the profile-based fields below fall back to an empty string or null.
            var profile = TryGetPropertyIgnoreCase(component, "selected_profile", out var profileValue)
                ? profileValue
                : default;
            array.Add(new JsonObject
            {
                ["component_id"] = ReadJsonString(component, "component_id"),
                ["instance_name"] = ReadJsonString(component, "instance_name"),
                ["whole_component_function"] = ReadJsonString(component, "function_introduction"),
                ["assembly_function"] = profile.ValueKind == JsonValueKind.Object ? ReadJsonString(profile, "assembly_function") : string.Empty,
                ["responsibilities"] = profile.ValueKind == JsonValueKind.Object ? ReadJsonNode(profile, "responsibilities") : null,
                ["related_interface_ids"] = profile.ValueKind == JsonValueKind.Object ? ReadJsonNode(profile, "interface_relations") : null,
                ["confidence"] = ReadJsonString(component, "confidence"),
                ["scope_rule"] = "whole_component_only_do_not_use_as_a_specific_contact_function"
            });
        }
    }
    catch (Exception ex)
    {
        // Any parse or read failure appends a single error record after whatever components were
        // already added, so the array can mix profiles and an error.
        array.Add(new JsonObject { ["source_path"] = path, ["error"] = ex.Message });
    }

    return array;
}

/// <summary>
/// Produces one interface group per contact whose two faces are both planes, each holding a single
/// contact and face pair. It returns an empty array when no section report path resolves or the
/// report lacks "AssemblyFaceContacts".
/// </summary>
private JsonArray BuildPlanarInterfaceProfiles(string dir)
{
    var groups = new JsonArray();
    var reportPath = ResolveSectionReportPath(dir);
    if (string.IsNullOrWhiteSpace(reportPath))
    {
        return groups;
    }

    try
    {
        using var document = JsonDocument.Parse(File.ReadAllText(reportPath));
        if (!TryGetPropertyIgnoreCase(document.RootElement, "AssemblyFaceContacts", out var contacts) || contacts.ValueKind != JsonValueKind.Array)
        {
            return groups;
        }

        // Interface function units are loaded once here and reused for every contact in the loop.
        var interfaceFunctions = ReadInterfaceSemanticUnits(dir);
        var index = 0;
        foreach (var contact in contacts.EnumerateArray())
        {
            var kindA = ReadJsonString(contact, "FaceKindA");
            var kindB = ReadJsonString(contact, "FaceKindB");
            // Non-planar contacts are skipped before the counter moves, so group ids are
            // consecutive over planar contacts only.
            if (!string.Equals(kindA, "plane", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(kindB, "plane", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Counting starts at 1 and is zero-padded to three digits, so the third planar contact
            // becomes "planar_interface_003". Past 999, more digits simply appear.
            index++;
            var contactId = ReadJsonString(contact, "Id");
            var componentA = ReadJsonString(contact, "ComponentA");
            var componentB = ReadJsonString(contact, "ComponentB");
            // Matching is restricted to this one contact id, compared case-insensitively.
            var selectedFunctions = MatchInterfaceFunctions(interfaceFunctions, componentA, componentB, new HashSet<string>(new[] { contactId }, StringComparer.OrdinalIgnoreCase));
            groups.Add(new JsonObject
            {
                ["interface_group_id"] = $"planar_interface_{index:000}",
                ["contact_ids"] = new JsonArray(contactId),
                ["component_a"] = componentA,
                ["component_b"] = componentB,
                ["face_pairs"] = new JsonArray(new JsonObject
                {
                    ["face_a"] = ReadJsonInt(contact, "FaceA"),
                    ["face_b"] = ReadJsonInt(contact, "FaceB"),
                    ["center_a_mm"] = ReadJsonNode(contact, "CenterA"),
                    ["center_b_mm"] = ReadJsonNode(contact, "CenterB"),
                    ["bbox_a_mm"] = ReadJsonNode(contact, "BBoxA"),
                    ["bbox_b_mm"] = ReadJsonNode(contact, "BBoxB"),
                    ["surface_process_role_a"] = ReadJsonString(contact, "SurfaceProcessRoleA"),
                    ["surface_process_role_b"] = ReadJsonString(contact, "SurfaceProcessRoleB")
                }),
                ["gap_mm"] = ReadJsonDouble(contact, "GapMm"),
                ["overlap_measure_mm2"] = ReadJsonDouble(contact, "OverlapMeasureMm2"),
                ["interface_function_descriptions"] = selectedFunctions,
                ["connection_assessment"] = BuildConnectionAssessment(dir, componentA, componentB, selectedFunctions),
                ["drawing_requirement_intent"] = new JsonObject
                {
                    ["surface_finish_intent"] = "derive_for_each_face_from_locating_load_transfer_sealing_and_motion_function",
                    ["exact_value_policy"] = "knowledge_required"
                }
            });
        }
    }
    catch (Exception ex)
    {
        // As in the profile reader, a failure appends an error record after any groups already
        // built.
        groups.Add(new JsonObject { ["source_report"] = reportPath, ["error"] = ex.Message });
    }

    return groups;
}

/// <summary>
/// Classifies a component pair from the serialized function descriptions and from mate and fastener
/// evidence. For example, if the text holds "slid" and "bolt" but no press-fit word, motion is
/// "motion_expected_candidate" and necessity is
/// "generally_not_expected_but_requires_function_check". Confidence is "medium" because retention
/// was seen.
/// </summary>
private JsonObject BuildConnectionAssessment(string dir, string componentA, string componentB, JsonArray functions)
{
    // Keywords are searched in the whole JSON text of the functions array, so property names and
    // values are both searched.
    var text = functions.ToJsonString();
    // Motion keywords are tested before fixed-relation keywords. Text containing both yields the
    // motion result.
    var relativeMotion = ContainsAny(text, "旋转", "转动", "滑动", "导向", "rotat", "slid", "guid")
        ? "motion_expected_candidate"
        : ContainsAny(text, "固定", "刚性", "锁紧", "传递扭矩", "fixed", "rigid", "fasten")
            ? "fixed_relation_candidate"
            : "unknown";
    // These Chinese and English keywords flag retention mentioned in the function text. Fastener
    // components found in the reports can also set the flag below.
    var positiveRetention = ContainsAny(text,
        "螺钉", "螺栓", "键连接", "花键", "挡圈", "卡簧", "夹紧", "焊接", "胶接",
        "screw", "bolt", "keyed", "spline", "retaining ring", "circlip", "clamp", "weld", "adhesive");
    var pressFit = ContainsAny(text, "过盈", "压入", "press fit", "interference");
    var constraints = ReadPairMateEvidence(dir, componentA, componentB);
    var retainingMechanisms = ReadPositiveRetentionEvidence(dir, componentA, componentB);
    // Either source is enough: text keywords or at least one fastener linked to both components.
    positiveRetention = positiveRetention || retainingMechanisms.Count > 0;
    // Precedence is press-fit words first, then expected motion, then observed retention. A
    // press-fit hint therefore wins even when motion or fasteners are also present.
    var necessity = pressFit
        ? "supported_candidate_requires_standard_check"
        : relativeMotion == "motion_expected_candidate"
            ? "generally_not_expected_but_requires_function_check"
            : positiveRetention
                ? "not_required_by_current_evidence_other_retention_observed"
                : "needs_review_other_positive_retention_not_observed";
    return new JsonObject
    {
        ["component_a"] = componentA,
        ["component_b"] = componentB,
        ["relative_motion_intent"] = relativeMotion,
        ["solidworks_constraint_evidence"] = constraints,
        ["constraint_evidence_note"] = "SolidWorks mates constrain the CAD model but are not themselves physical fasteners.",
        ["positive_retention_evidence"] = retainingMechanisms,
        ["other_positive_retention_status"] = positiveRetention ? "observed_in_semantic_evidence" : "not_observed_not_proven_absent",
        ["interference_fit_necessity"] = necessity,
        ["required_whole_assembly_checks"] = new JsonArray
        {
            "Is relative rotation or sliding required?",
            "What carries radial load, axial load and torque?",
            "Are screws, bolts, pins, keys, splines, shoulders, retaining rings, clamps, welds, adhesives or intermediate connected parts present?",
            "Must the interface be disassembled for assembly or maintenance?",
            "If no other positive retention is confirmed and the relation must remain fixed, is interference fit required by the retrieved design standard?"
        },
        ["confidence"] = pressFit || positiveRetention ? "medium" : "low",
        ["missing_facts"] = positiveRetention
            ? new JsonArray("quantified loads and exact fit standard")
            : new JsonArray("confirmed physical retention mechanism", "relative motion requirement", "load and torque path", "disassembly intent")
    };
}

/// <summary>
/// Collects every mate between the two components across all nearby section reports, in either
/// direction.
/// </summary>
private JsonArray ReadPairMateEvidence(string dir, string componentA, string componentB)
{
    var result = new JsonArray();
    // Mate ids are deduplicated across reports case-insensitively, so the first report listing an
    // id supplies its name, type and source.
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var reportPath in EnumerateSectionReportsNear(dir))
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(reportPath));
            if (!TryGetPropertyIgnoreCase(document.RootElement, "AssemblyMates", out var mates) || mates.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var mate in mates.EnumerateArray())
            {
                var a = ReadJsonString(mate, "ComponentA");
                var b = ReadJsonString(mate, "ComponentB");
                // Direction does not matter: an A–B or B–A mate both count, using
                // ComponentNamesMatch rather than exact string equality.
                if ((ComponentNamesMatch(componentA, a) && ComponentNamesMatch(componentB, b)) ||
                    (ComponentNamesMatch(componentA, b) && ComponentNamesMatch(componentB, a)))
                {
                    var id = ReadJsonString(mate, "Id");
                    if (seen.Add(id))
                    {
                        result.Add(new JsonObject
                        {
                            ["mate_id"] = id,
                            ["mate_name"] = ReadJsonString(mate, "MateName"),
                            ["mate_type"] = ReadJsonString(mate, "MateTypeName"),
                            ["source_report"] = reportPath
                        });
                    }
                }
            }
        }
        catch
        {
        }
    }

    return result;
}

/// <summary>
/// Looks for a third component, named like a screw, pin, key, ring and so on, that touches or is
/// mated to both given components in the same report. Such a component counts as indirect retention
/// evidence.
/// </summary>
private JsonArray ReadPositiveRetentionEvidence(string dir, string componentA, string componentB)
{
    var result = new JsonArray();
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var reportPath in EnumerateSectionReportsNear(dir))
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(reportPath));
            // Face contacts and mates are merged into one undirected edge list, so a link can come
            // from either source.
            var edges = new List<(string A, string B, string Id)>();
            if (TryGetPropertyIgnoreCase(document.RootElement, "AssemblyFaceContacts", out var contacts) && contacts.ValueKind == JsonValueKind.Array)
            {
                edges.AddRange(contacts.EnumerateArray().Select(contact => (
                    ReadJsonString(contact, "ComponentA"),
                    ReadJsonString(contact, "ComponentB"),
                    ReadJsonString(contact, "Id"))));
            }

            if (TryGetPropertyIgnoreCase(document.RootElement, "AssemblyMates", out var mates) && mates.ValueKind == JsonValueKind.Array)
            {
                edges.AddRange(mates.EnumerateArray().Select(mate => (
                    ReadJsonString(mate, "ComponentA"),
                    ReadJsonString(mate, "ComponentB"),
                    ReadJsonString(mate, "Id"))));
            }

            // Candidates come from any component name on any edge that contains a fastener
            // keyword, deduplicated case-insensitively within this report.
            var retainingComponents = edges
                .SelectMany(edge => new[] { edge.A, edge.B })
                .Where(name => ContainsAny(name, "螺钉", "螺栓", "销钉", "键", "花键", "挡圈", "卡簧", "screw", "bolt", "dowel", "pin", "key", "spline", "retaining ring", "circlip"))
                .Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var fastener in retainingComponents)
            {
                // The edges joining the candidate to component A and to component B are kept so
                // their ids can be reported.
                var aLinks = edges.Where(edge =>
                    (ComponentNamesMatch(edge.A, fastener) && ComponentNamesMatch(edge.B, componentA)) ||
                    (ComponentNamesMatch(edge.B, fastener) && ComponentNamesMatch(edge.A, componentA))).ToList();
                var bLinks = edges.Where(edge =>
                    (ComponentNamesMatch(edge.A, fastener) && ComponentNamesMatch(edge.B, componentB)) ||
                    (ComponentNamesMatch(edge.B, fastener) && ComponentNamesMatch(edge.A, componentB))).ToList();
                // A candidate attached to only one of the two components does not retain them
                // against each other.
                if (aLinks.Count == 0 || bLinks.Count == 0)
                {
                    continue;
                }

                // Deduplication across reports uses the normalized name, so the first report where
                // a fastener links both components is the one recorded.
                var key = NormalizeComponentName(fastener);
                if (!seen.Add(key))
                {
                    continue;
                }

                result.Add(new JsonObject
                {
                    ["mechanism_component"] = fastener,
                    ["mechanism_kind"] = "fastener_or_positive_retention_component_candidate",
                    ["links_to_component_a"] = new JsonArray(aLinks.Select(edge => (JsonNode)JsonValue.Create(edge.Id)).ToArray()),
                    ["links_to_component_b"] = new JsonArray(bLinks.Select(edge => (JsonNode)JsonValue.Create(edge.Id)).ToArray()),
                    ["source_report"] = reportPath,
                    ["confidence"] = "medium"
                });
            }
        }
        catch
        {
        }
    }

    return result;
}
/// <summary>
/// Loads sheet-coordinate ownership samples from the best matching JSONL file under the directory.
/// It returns them with a per-component summary. The summary starts as "not available" and is
/// returned unchanged when the directory or file is missing.
/// </summary>
private DrawingOwnershipData BuildDrawingOwnershipContext(string dir)
{
    var samples = new List<DrawingOwnershipSample>();
    var summary = new JsonObject
    {
        ["available"] = false,
        ["source_path"] = string.Empty,
        ["sample_count"] = 0,
        ["component_count"] = 0,
        ["components"] = new JsonArray()
    };
    if (!Directory.Exists(dir))
    {
        return new DrawingOwnershipData(summary, samples);
    }

    // The file is chosen by rank: an exact name of "ownership-grid.jsonl" first, then the largest
    // file, then the most recently written file.
    var path = Directory.EnumerateFiles(dir, "*.jsonl", SearchOption.AllDirectories)
        .Where(file => Path.GetFileName(file).Contains("ownership", StringComparison.OrdinalIgnoreCase) ||
                       Path.GetFileName(file).Contains("hover-grid", StringComparison.OrdinalIgnoreCase) ||
                       Path.GetFileName(file).Contains("grid-ownership", StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(file => Path.GetFileName(file).Equals("ownership-grid.jsonl", StringComparison.OrdinalIgnoreCase))
        .ThenByDescending(file => new FileInfo(file).Length)
        .ThenByDescending(File.GetLastWriteTimeUtc)
        .FirstOrDefault();
    if (string.IsNullOrWhiteSpace(path))
    {
        return new DrawingOwnershipData(summary, samples);
    }

    try
    {
        foreach (var line in File.ReadLines(path, Encoding.UTF8))
        {
            // Reading stops completely, not just skipping, at the first blank line or once 250,000
            // samples are held. This bounds memory on large grids.
            if (samples.Count >= 250000 || string.IsNullOrWhiteSpace(line))
            {
                break;
            }

            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            // A line is kept only if "Hit" is true, both sheet coordinates parse as doubles and
            // "Ownership" is an object. Otherwise the line is ignored.
            if (!ReadJsonBool(root, "Hit") ||
                ReadJsonDouble(root, "SheetXMm") is not double x ||
                ReadJsonDouble(root, "SheetYMm") is not double y ||
                !TryGetPropertyIgnoreCase(root, "Ownership", out var ownership) || ownership.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var entity = ReadJsonString(ownership, "EntityComponent");
            // Lines whose entity string yields no component name are dropped, while the raw entity
            // is stored alongside the extracted name.
            var name = ExtractOwnershipComponentName(entity);
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            samples.Add(new DrawingOwnershipSample(name, entity, x, y));
        }

        // Samples are grouped by component name case-insensitively and ordered by sample count,
        // largest first. Each group reports its bounding box in sheet millimetres.
        var components = samples
            .GroupBy(sample => sample.ComponentName, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .Select(group => (JsonNode)new JsonObject
            {
                ["component_name"] = group.Key,
                ["sample_count"] = group.Count(),
                ["min_x_mm"] = group.Min(sample => sample.XMm),
                ["min_y_mm"] = group.Min(sample => sample.YMm),
                ["max_x_mm"] = group.Max(sample => sample.XMm),
                ["max_y_mm"] = group.Max(sample => sample.YMm)
            })
            .ToArray();
        // "available" is true only when at least one sample survived the filters, even if the file
        // existed.
        summary["available"] = samples.Count > 0;
        summary["source_path"] = path;
        summary["sample_count"] = samples.Count;
        summary["component_count"] = components.Length;
        summary["components"] = new JsonArray(components);
        summary["binding_policy"] = "Dimension definition points are preferred over text position; nearest ownership samples identify component candidates, not exact B-rep faces.";
    }
    catch (Exception ex)
    {
        // A malformed line throws and ends the loop. The summary then keeps its default counts and
        // gains the path and error, while the samples read so far are still returned.
        summary["source_path"] = path;
        summary["error"] = ex.Message;
    }

    return new DrawingOwnershipData(summary, samples);
}
}
