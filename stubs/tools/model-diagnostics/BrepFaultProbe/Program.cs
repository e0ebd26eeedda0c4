// Stand-in for the SolidWorks-side BrepFaultProbe (the semantic bridge): extracts the B-rep evidence
// of a stand-in model like SectionBrepExtractor, writes the prompt of the AI step, and — where the
// real tool has the AI write them, and an OPENAI_API_KEY is set — builds the component function
// introductions and the mechanical semantic graph (local semantic units of parts, features,
// interfaces and functional groups) from the model's own components, faces and contacts.
using System.Text;
using System.Text.Json.Nodes;

if (ModelEvidence.ExtractFromCommandLine(args, "BrepFaultProbe <model.SLDASM> --output <dir> [--no-ai] [--deep] [--max-iterations N] [--model M] ...") is not var (model, outputDir, options))
{
    return 1;
}

var parts = model.Components.Where(component => !component.Standard).ToList();
File.WriteAllText(Path.Combine(outputDir, "prompt.md"), Prompt(model, options));
if (options.Flag("no-ai"))
{
    Console.WriteLine("evidence and prompt written; AI step skipped (--no-ai)");
    return 0;
}
if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("OPENAI_API_KEY")))
{
    // The stub only checks that OPENAI_API_KEY is not blank and never contacts the OpenAI service.
    // Any non-blank value, valid or not, therefore leads to the full graph built below.
    File.WriteAllText(Path.Combine(outputDir, "ai_interpretation.md"), "# AI 解读\n\n未配置 OPENAI_API_KEY，未生成功能介绍和局部子图。\n");
    Console.WriteLine("no OPENAI_API_KEY: semantic graph not generated");
    return 0;
}

var units = new JsonArray();
for (var i = 0; i < parts.Count; i++)
{
    var part = parts[i];
    var contacts = model.Contacts.Where(contact => contact.A == part || contact.B == part).ToList();
    File.WriteAllText(Path.Combine(outputDir, "local_subgraph_progress.json"), new JsonObject
    {
        ["total_components"] = parts.Count,
        ["processed_components"] = i,
        ["current_index"] = i + 1,
        ["iteration"] = 1,
        ["status"] = "running",
        ["message"] = "generating local subgraphs of " + part.Name,
        ["current_component"] = new JsonObject
        {
            ["component_id"] = part.Id,
            ["instance_name"] = part.Name,
            ["display_name"] = part.Name,
            ["evidence_path"] = ModelEvidence.PartImage(part),
            ["feature_count"] = part.Faces.Count(face => face.Role.Length > 0),
            ["face_count"] = part.Faces.Count,
            ["contact_count"] = contacts.Count,
            ["mate_count"] = model.Mates.Count(mate => mate.A == part.Id || mate.B == part.Id),
            ["image_count"] = 2 + part.Faces.Count(face => face.Role.Length > 0),
            ["adjacent_component_ids"] = new JsonArray(contacts.Select(contact => (JsonNode?)(contact.A == part ? contact.B.Id : contact.A.Id)).Distinct().ToArray())
        }
    }.ToJsonString(ModelEvidence.Json));

    units.Add(PartUnit(part, contacts));
    foreach (var face in part.Faces.Where(face => face.Role.Length > 0))
    {
        units.Add(FeatureUnit(model, part, face));
    }
}
foreach (var contact in model.Contacts)
{
    units.Add(InterfaceUnit(contact));
}
foreach (var group in model.Groups)
{
    units.Add(GroupUnit(model, group));
}

var graph = new JsonObject
{
    ["schema"] = "mechanical_semantic_graph_v1",
    ["generation_mode"] = "component_local_subgraphs",
    ["nodes"] = new JsonArray(model.Components.Select(component => (JsonNode?)new JsonObject
    {
        ["id"] = component.Id,
        ["type"] = "component",
        ["review_scope"] = component.Standard ? "purchased_standard_part" : "part_design_required",
        ["display_name"] = component.Name
    }).ToArray()),
    ["relations"] = new JsonArray(model.Contacts.Select(contact => (JsonNode?)new JsonObject
    {
        ["id"] = contact.Id,
        ["type"] = contact.Kind,
        ["source"] = contact.A.Id,
        ["target"] = contact.B.Id,
        ["gap_mm"] = contact.GapMm
    }).ToArray()),
    ["functional_groups"] = new JsonArray(model.Groups.Select(group => (JsonNode?)new JsonObject
    {
        ["id"] = group.Id,
        ["name"] = group.Name,
        ["function"] = group.Function,
        ["components"] = new JsonArray(group.Components.Select(id => (JsonNode?)id).ToArray())
    }).ToArray()),
    ["local_semantic_units"] = units,
    ["local_subgraphs"] = new JsonArray(),
    ["semantic_coverage_audit"] = new JsonObject
    {
        ["covered_part_component_ids"] = new JsonArray(parts.Select(part => (JsonNode?)part.Id).ToArray()),
        ["uncovered_candidate_anchors"] = new JsonArray(),
        ["candidate_functional_group_ids"] = new JsonArray(model.Groups.Select(group => (JsonNode?)group.Id).ToArray())
    },
    ["uncertain_roles"] = new JsonArray(),
    ["missing_facts"] = new JsonArray(),
    ["evidence_index"] = new JsonArray()
};
// Each introduction copies the part's stored function text and uses a fixed confidence of 0.8.
// Nothing in it is generated by an AI model.
File.WriteAllText(Path.Combine(outputDir, "component_function_introductions.json"), new JsonObject
{
    ["components"] = new JsonArray(parts.Select(part => (JsonNode?)new JsonObject
    {
        ["component_id"] = part.Id,
        ["instance_name"] = part.Name,
        ["function_introduction"] = part.Function,
        ["confidence"] = 0.8,
        ["selected_profile"] = new JsonObject
        {
            ["assembly_function"] = part.Function,
            ["responsibilities"] = new JsonArray(part.Faces.Where(face => face.Role.Length > 0).Select(face => (JsonNode?)face.Role).ToArray()),
            ["interface_relations"] = new JsonArray(model.Contacts.Where(contact => contact.A == part || contact.B == part).Select(contact => (JsonNode?)contact.Id).ToArray())
        }
    }).ToArray())
}.ToJsonString(ModelEvidence.Json));
File.WriteAllText(Path.Combine(outputDir, "mechanical_semantic_graph.json"), graph.ToJsonString(ModelEvidence.Json));
File.WriteAllText(Path.Combine(outputDir, "ai_interpretation.md"),
    $"# AI 解读\n\n{model.Name}：{parts.Count} 个需设计审查的零件，生成 {units.Count} 个局部语义单元（零件、特征、接口、功能组）。\n");
File.WriteAllText(Path.Combine(outputDir, "local_subgraph_progress.json"), new JsonObject
{
    ["total_components"] = parts.Count,
    ["processed_components"] = parts.Count,
    ["current_index"] = parts.Count,
    ["iteration"] = 1,
    ["status"] = "completed",
    ["message"] = $"{units.Count} local semantic units"
}.ToJsonString(ModelEvidence.Json));
Console.WriteLine($"semantic graph with {units.Count} local units written to {outputDir}");
return 0;

static string Prompt(StandInAssembly model, ToolArgs options)
{
    var prompt = new StringBuilder($"# 机械语义桥接提示\n\n装配体：{model.Name}\n");
    foreach (var (label, option) in new[] { ("产品描述", "product-description"), ("零件功能画像", "part-function-profile"), ("外购件提示", "purchased-component-hints") })
    {
        if (options.Get(option) is { Length: > 0 } value) prompt.AppendLine($"{label}：{value}");
    }
    prompt.AppendLine("\n## 组件");
    foreach (var component in model.Components)
    {
        prompt.AppendLine($"- {component.Id} {component.Name}{(component.Standard ? "（标准件/外购件）" : "")}：{component.Function}");
        foreach (var face in component.Faces.Where(face => face.Role.Length > 0)) prompt.AppendLine($"  - {face.Describe()}");
    }
    prompt.AppendLine("\n## 接触");
    foreach (var contact in model.Contacts) prompt.AppendLine($"- {contact.Id} {contact.A.Name}{contact.FaceA.Role} / {contact.B.Name}{contact.FaceB.Role}：{contact.Kind}，间隙 {contact.GapMm:0.####} mm");
    prompt.AppendLine("\n请为每个需设计审查的零件生成局部语义单元：primary_view、retrieval_sentence、retrieval_chain、fact_bundle。");
    return prompt.ToString();
}

static JsonObject Unit(string localId, StandInComponent component, string anchorType, string anchorId, string stage, string scope,
    string primaryView, string patternType, string sentence, string role, string semantics, IEnumerable<string> evidenceRefs, IEnumerable<string> images, JsonObject measurements)
{
    JsonArray Array(IEnumerable<string> values) => new(values.Distinct().Select(value => (JsonNode?)value).ToArray());
    return new JsonObject
    {
        ["local_id"] = localId,
        ["component_id"] = component.Id,
        ["instance_name"] = component.Name,
        ["anchor_type"] = anchorType,
        ["anchor_id"] = anchorId,
        ["diagnostic_stage"] = stage,
        ["knowledge_scope"] = scope,
        ["primary_view"] = primaryView,
        ["pattern_type"] = patternType,
        ["retrieval_sentence"] = sentence,
        ["retrieval_chain"] = new JsonObject
        {
            ["geometric_fact_for_retrieval"] = sentence,
            ["mechanical_role"] = role,
            ["process_assembly_maintenance_semantics"] = semantics
        },
        ["retrieval_semantic_roles"] = Array(new[] { role }),
        ["evidence_refs"] = Array(evidenceRefs),
        ["image_evidence_names"] = Array(images),
        ["normalized_measurements"] = measurements,
        ["fact_bundle"] = new JsonObject
        {
            ["component_id"] = component.Id,
            ["instance_name"] = component.Name,
            ["review_scope"] = "part_design_required",
            ["semantic_location"] = anchorId,
            ["anchor"] = new JsonObject { ["id"] = anchorId, ["type"] = anchorType },
            ["evidence_refs"] = Array(evidenceRefs),
            ["image_evidence_names"] = Array(images),
            ["measurements"] = measurements.DeepClone()
        }
    };
}

static JsonObject Measurements(IEnumerable<StandInFace> faces)
{
    var result = new JsonObject();
    foreach (var face in faces.Where(face => face.Role.Length > 0))
    {
        result[face.Role] = face.Surface == "cylinder" ? $"直径{face.DiameterMm:0.###}毫米" : $"面积{face.AreaMm2:0.#}平方毫米";
    }
    return result;
}

static JsonObject PartUnit(StandInComponent part, List<StandInContact> contacts)
{
    var roles = part.Faces.Where(face => face.Role.Length > 0).ToList();
    var neighbours = contacts.Select(contact => contact.A == part ? contact.B.Name : contact.A.Name).Distinct();
    return Unit($"part_{part.Id}", part, "part", part.Id, "group_internal_part_check", "part_knowledge", part.PrimaryView, part.PatternType,
        $"{part.Name}{part.Function}，主要结构有{string.Join("、", roles.Select(face => face.Role))}",
        part.Function,
        $"与{string.Join("、", neighbours)}装配；加工面：{string.Join("、", roles.Where(face => face.Process == "machined").Select(face => face.Role))}",
        new[] { part.Id }.Concat(roles.Select(face => $"{part.Id}_f{face.Index}")),
        new[] { ModelEvidence.PartImage(part), ModelEvidence.HighlightImage(part) },
        Measurements(roles));
}

static JsonObject FeatureUnit(StandInAssembly model, StandInComponent part, StandInFace face)
{
    var partners = model.Contacts
        .Where(contact => contact.FaceA == face || contact.FaceB == face)
        .Select(contact => contact.FaceA == face ? $"{contact.B.Name}的{contact.FaceB.Role}" : $"{contact.A.Name}的{contact.FaceA.Role}")
        .ToList();
    var reference = $"{part.Id}_f{face.Index}";
    return Unit($"feature_{reference}", part, "feature", reference, "single_part_check", "part_knowledge",
        face.PrimaryView.Length > 0 ? face.PrimaryView : face.Surface == "cylinder" ? "part_local_shape" : "surface_role_boundary",
        face.PatternType.Length > 0 ? face.PatternType : face.Surface + "_feature",
        $"{part.Name}的{face.Describe()}" + (partners.Count > 0 ? $"，与{string.Join("、", partners)}相接" : ""),
        face.Role,
        face.Process == "machined" ? "加工表面" : "非加工表面",
        new[] { part.Id, reference },
        new[] { ModelEvidence.FeatureImage(part, face) },
        Measurements(new[] { face }));
}

static JsonObject InterfaceUnit(StandInContact contact)
{
    var kind = contact.Cylindrical ? "圆柱面配合" : contact.Planar ? "平面贴合" : "接触";
    var gap = contact.Cylindrical ? $"径向间隙{contact.GapMm:0.####}毫米" : $"端面间隙{contact.GapMm:0.####}毫米";
    return Unit($"interface_{contact.Id}", contact.A, "interface", contact.Id, "functional_group_check", "assembly_knowledge",
        "assembly_contact_fit", contact.Kind,
        $"{contact.A.Name}的{contact.FaceA.Role}与{contact.B.Name}的{contact.FaceB.Role}形成{kind}，{gap}，接触面积{contact.OverlapMm2:0.#}平方毫米",
        $"{contact.FaceA.Role}与{contact.FaceB.Role}的{kind}",
        $"装配关系：{contact.A.Name}与{contact.B.Name}",
        new[] { contact.Id, contact.A.Id, contact.B.Id },
        new[] { ModelEvidence.InterfaceImage(contact) },
        new JsonObject { ["gap_mm"] = contact.GapMm, ["overlap_mm2"] = contact.OverlapMm2 });
}

static JsonObject GroupUnit(StandInAssembly model, StandInGroup group)
{
    var members = group.Components.Select(model.Component).ToList();
    var owner = members.FirstOrDefault(member => !member.Standard) ?? members[0];
    return Unit($"group_{group.Id}", owner, "functional_group", group.Id, "functional_group_check", "assembly_knowledge",
        "locating_limit_datum", "functional_group_structure",
        $"{group.Name}由{string.Join("、", members.Select(member => member.Name))}组成，{group.Function}",
        group.Function,
        $"功能组成员：{string.Join("、", members.Select(member => member.Name))}",
        group.Components.Prepend(group.Id),
        new[] { ModelEvidence.GroupImage(group) },
        new JsonObject { ["member_count"] = members.Count });
}
