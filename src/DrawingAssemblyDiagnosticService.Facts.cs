using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

internal sealed partial class DrawingAssemblyDiagnosticService
{
    /// <summary>
    /// Summaries of the mechanical part's output for an assembly: its section report, component
    /// function introductions and semantic graph.
    /// </summary>
    private static JsonNode BuildMechanicalFacts(string mechanicalDir)
    {
        var facts = new JsonObject
        {
            ["source_dir"] = mechanicalDir,
            ["available"] = Directory.Exists(mechanicalDir)
        };
        if (!Directory.Exists(mechanicalDir))
        {
            return facts;
        }

        facts["section_brep_report"] = SummarizeJsonFile(ResolveSectionReportPath(mechanicalDir), 40);
        facts["component_function_introductions"] = SummarizeJsonFile(ResolveMechanicalContextFile(mechanicalDir, "component_function_introductions.json"), 40);
        facts["mechanical_semantic_graph"] = SummarizeJsonFile(ResolveMechanicalContextFile(mechanicalDir, "mechanical_semantic_graph.json"), 40);
        return facts;
    }

    /// <summary>
    /// The retrieval queries of the AI's candidates, and one per line class in which the
    /// programmatic check found issues.
    /// </summary>
    private static JsonNode BuildRetrievalQueries(JsonNode candidates, JsonNode facts)
    {
        var queries = new JsonArray();
        foreach (var key in new[] { "annotation_errors", "representation_errors", "tolerance_assessments", "roughness_assessments" })
        {
            foreach (var item in ((candidates as JsonObject)?[key] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var query = item["retrieval_query"] is JsonArray parts ? string.Join(" ", parts.Select(JsonString)) : JsonString(item["retrieval_query"]);
                if (!string.IsNullOrWhiteSpace(query))
                {
                    queries.Add(new JsonObject { ["source"] = key, ["candidate_id"] = JsonString(item["candidate_id"]), ["query"] = query });
                }
            }
        }

        var classes = (facts as JsonObject)?["dwg_facts"]?["line_style_rule_check"]?["classes"] as JsonArray ?? new JsonArray();
        foreach (var lineClass in classes.OfType<JsonObject>().Where(item => (item["issue_count"]?.GetValue<int>() ?? 0) > 0))
        {
            queries.Add(new JsonObject
            {
                ["source"] = "line_style_rule_check",
                ["candidate_id"] = JsonString(lineClass["line_class"]),
                ["query"] = $"{JsonString(lineClass["line_class"])} {JsonString(lineClass["label"])} {JsonString(lineClass["expected_style"])}"
            });
        }
        return queries;
    }

    /// <summary>
    /// For each query, the best chunks of the drawing knowledge index and the best lines of the
    /// other knowledge files, each hit tagged with its query.
    /// </summary>
    private JsonNode SearchKnowledge(JsonNode queries)
    {
        var results = new JsonArray();
        var files = ResolveKnowledgeFiles();
        foreach (var query in (queries as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var text = JsonString(query["query"]);
            var candidateId = JsonString(query["candidate_id"]);
            foreach (var hit in SearchDrawingAssemblyKnowledge(text).OrderByDescending(hit => hit["score"]!.GetValue<int>()).Take(5))
            {
                hit["query"] = text;
                hit["candidate_id"] = candidateId;
                results.Add(hit);
            }
            foreach (var hit in files.SelectMany(file => SearchFile(file, text)).OrderByDescending(hit => hit.Score).Take(3))
            {
                results.Add(new JsonObject
                {
                    ["source_type"] = "knowledge_text_line",
                    ["source_file"] = hit.File,
                    ["score"] = hit.Score,
                    ["content"] = hit.Text,
                    ["query"] = text,
                    ["candidate_id"] = candidateId
                });
            }
        }
        return results;
    }

    /// <summary>
    /// A JSON file with every array cut to maxItems, and its item count when it is an array; null
    /// when the file is missing.
    /// </summary>
    private static JsonNode? SummarizeJsonFile(string path, int maxItems)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return null;
        }
        try
        {
            var node = JsonNode.Parse(File.ReadAllText(path));
            return new JsonObject
            {
                ["source_path"] = path,
                ["item_count"] = node is JsonArray array ? array.Count : null,
                ["data"] = Shorten(node, maxItems)
            };
        }
        catch (JsonException ex)
        {
            return new JsonObject { ["source_path"] = path, ["error"] = ex.Message };
        }

        static JsonNode? Shorten(JsonNode? node, int max) => node switch
        {
            JsonArray array => new JsonArray(array.Take(max).Select(item => Shorten(item, max)).ToArray()),
            JsonObject obj => new JsonObject(obj.Select(pair => KeyValuePair.Create(pair.Key, Shorten(pair.Value, max)))),
            _ => node?.DeepClone()
        };
    }

    private static List<JsonElement> ReadJsonArray(string path)
    {
        if (!File.Exists(path))
        {
            return new List<JsonElement>();
        }
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        return document.RootElement.ValueKind == JsonValueKind.Array
            ? document.RootElement.EnumerateArray().Select(item => item.Clone()).ToList()
            : new List<JsonElement>();
    }

    private static bool TryGetPropertyIgnoreCase(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }
        value = default;
        return false;
    }

    /// <summary>Never null: a missing or null value reads as "", any other non-string as its JSON text.</summary>
    private static string ReadJsonString(JsonElement element, string name) =>
        !TryGetPropertyIgnoreCase(element, name, out var value) || value.ValueKind == JsonValueKind.Null ? ""
        : value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText();

    private static JsonNode? ReadJsonNode(JsonElement element, string name) =>
        TryGetPropertyIgnoreCase(element, name, out var value) && value.ValueKind != JsonValueKind.Null ? JsonNode.Parse(value.GetRawText()) : null;

    private static double? ReadJsonDouble(JsonElement element, string name)
    {
        if (!TryGetPropertyIgnoreCase(element, name, out var value)) return null;
        if (value.ValueKind == JsonValueKind.Number) return value.GetDouble();
        return value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    private static int? ReadJsonInt(JsonElement element, string name) =>
        ReadJsonDouble(element, name) is double number && Math.Abs(number - Math.Round(number)) < 1e-9 ? (int)Math.Round(number) : null;

    private static bool ReadJsonBool(JsonElement element, string name) =>
        TryGetPropertyIgnoreCase(element, name, out var value)
        && (value.ValueKind == JsonValueKind.True || (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var flag) && flag));

    /// <summary>
    /// A file of the mechanical output: in the folder itself, beside its section report, or
    /// anywhere below it; the plain folder path when it is nowhere, for the caller to test.
    /// </summary>
    private static string ResolveMechanicalContextFile(string dir, string fileName)
    {
        var direct = Path.Combine(dir, fileName);
        if (File.Exists(direct) || !Directory.Exists(dir))
        {
            return direct;
        }
        var report = ResolveSectionReportPath(dir);
        var besideReport = report.Length == 0 ? "" : Path.Combine(Path.GetDirectoryName(report)!, fileName);
        return File.Exists(besideReport)
            ? besideReport
            : Directory.EnumerateFiles(dir, fileName, SearchOption.AllDirectories).FirstOrDefault() ?? direct;
    }

    private static string ResolveSectionReportPath(string dir) => EnumerateSectionReportsNear(dir).FirstOrDefault() ?? "";

    /// <summary>
    /// The section reports under a folder: its own first, then external-interface reports, then
    /// the newest.
    /// </summary>
    private static IEnumerable<string> EnumerateSectionReportsNear(string dir) =>
        string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)
            ? Enumerable.Empty<string>()
            : Directory.EnumerateFiles(dir, "section_brep_report.json", SearchOption.AllDirectories)
                .OrderBy(path => Path.GetDirectoryName(path)!.Length)
                .ThenByDescending(path => path.Replace('\\', '/').Contains("external_interface", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(File.GetLastWriteTimeUtc)
                .ToList();

    /// <summary>The interface units of the mechanical semantic graph, which describe each contact's function.</summary>
    private static JsonArray ReadInterfaceSemanticUnits(string dir)
    {
        var path = ResolveMechanicalContextFile(dir, "mechanical_semantic_graph.json");
        if (!File.Exists(path))
        {
            return new JsonArray();
        }
        var units = JsonNode.Parse(File.ReadAllText(path))?["local_semantic_units"] as JsonArray ?? new JsonArray();
        return new JsonArray(units.OfType<JsonObject>()
            .Where(unit => JsonString(unit["anchor_type"]).Equals("interface", StringComparison.OrdinalIgnoreCase))
            .Select(unit => (JsonNode?)unit.DeepClone())
            .ToArray());
    }

    /// <summary>
    /// Copies of the interface units of one contact: those naming one of its contact ids, or
    /// whose sentence names both components.
    /// </summary>
    private static JsonArray MatchInterfaceFunctions(JsonArray units, string componentA, string componentB, HashSet<string> contactIds)
    {
        bool Mentions(string text, string component) =>
            NormalizeComponentName(component) is { Length: > 0 } name && text.Contains(name, StringComparison.OrdinalIgnoreCase);

        return new JsonArray(units.OfType<JsonObject>()
            .Where(unit => (unit["evidence_refs"] as JsonArray ?? new JsonArray()).Select(JsonString).Append(JsonString(unit["anchor_id"])).Any(contactIds.Contains)
                || (Mentions(JsonString(unit["retrieval_sentence"]), componentA) && Mentions(JsonString(unit["retrieval_sentence"]), componentB)))
            .Select(unit => (JsonNode?)unit.DeepClone())
            .ToArray());
    }

    private static bool ComponentNamesMatch(string left, string right)
    {
        var a = NormalizeComponentName(left);
        return a.Length > 0 && a == NormalizeComponentName(right);
    }

    /// <summary>
    /// A component name without its assembly path ("Asm/Part-1", "Part-1@Asm"), CAD extension or
    /// SolidWorks instance suffix ("-1", "&lt;1&gt;"), in lower case.
    /// </summary>
    private static string NormalizeComponentName(string name)
    {
        var value = (name ?? "").Trim().Split('/', '\\')[^1];
        var at = value.IndexOf('@');
        value = at > 0 ? value[..at] : value;
        value = Regex.Replace(value, @"\.(sldprt|sldasm)$", "", RegexOptions.IgnoreCase);
        return Regex.Replace(value, @"(-\d+|<\d+>)$", "").Trim().ToLowerInvariant();
    }
}
