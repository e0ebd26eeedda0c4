using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

internal sealed partial class MechanicalDiagnosticService
{
    /// <summary>
    /// The folders under an output directory that hold evidence images, searched recursively.
    /// </summary>
    private static readonly string[] EvidenceImageFolders =
    {
        "physical_interfaces", "functional_group_evidence", "feature_highlights", "component_highlights",
        "component_contexts", "part_images", "model_images"
    };

    private static readonly string[] JudgementWords =
    {
        "错误", "不合理", "不符合", "不满足", "违反", "触犯", "缺陷", "隐患", "不当", "应改为",
        "wrong", "incorrect", "violat", "defect", "improper", "should", "must"
    };

    /// <summary>
    /// "" for a missing or null property and for an element that is no object; a non-string value
    /// gives its JSON text.
    /// </summary>
    internal static string ReadString(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value))
        {
            return "";
        }
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Null or JsonValueKind.Undefined => "",
            _ => value.GetRawText()
        };
    }

    /// <summary>
    /// The non-blank items of an array property (a lone string counts as one item).
    /// </summary>
    internal static List<string> ReadStringArray(JsonElement element, string property)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(property, out var value))
        {
            return new List<string>();
        }
        var items = value.ValueKind switch
        {
            JsonValueKind.Array => value.EnumerateArray(),
            JsonValueKind.String => new[] { value }.AsEnumerable(),
            _ => Enumerable.Empty<JsonElement>()
        };
        return items
            .Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : item.ValueKind == JsonValueKind.Null ? "" : item.GetRawText())
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .ToList();
    }

    internal static List<JsonElement> ReadArray(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().ToList()
            : new List<JsonElement>();

    private static int CountArray(JsonElement element, string property) => ReadArray(element, property).Count;

    internal static string RawJson(JsonElement element) => element.ValueKind == JsonValueKind.Undefined ? "" : element.GetRawText();

    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";

    /// <summary>
    /// Collapses every run of whitespace to one space.
    /// </summary>
    private static string CleanKnowledgeText(string value) => Regex.Replace(value ?? "", @"\s+", " ").Trim();

    /// <summary>
    /// The text values of any JSON value, nested objects and arrays included, joined by spaces.
    /// </summary>
    private static string ExtractRetrievalChainText(JsonElement element) => JsonText(element, false);

    /// <summary>
    /// An object property as "key value" text, so that measurement names take part in matching.
    /// </summary>
    private static string ExtractObjectPropertyText(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) ? JsonText(value, true) : "";

    private static string JsonText(JsonElement element, bool withKeys) => element.ValueKind switch
    {
        JsonValueKind.Object => string.Join(" ", element.EnumerateObject()
            .Select(property => withKeys ? $"{property.Name} {JsonText(property.Value, true)}" : JsonText(property.Value, false))
            .Where(text => !string.IsNullOrWhiteSpace(text))),
        JsonValueKind.Array => string.Join(" ", element.EnumerateArray().Select(item => JsonText(item, withKeys)).Where(text => !string.IsNullOrWhiteSpace(text))),
        JsonValueKind.String => element.GetString() ?? "",
        JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => element.GetRawText(),
        _ => ""
    };

    /// <summary>
    /// The first non-blank string under one of the names, searched depth-first through nested
    /// objects and arrays.
    /// </summary>
    private static string FindString(JsonElement element, params string[] names)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            return element.EnumerateArray().Select(item => FindString(item, names)).FirstOrDefault(text => text.Length > 0) ?? "";
        }
        if (element.ValueKind != JsonValueKind.Object)
        {
            return "";
        }
        foreach (var property in element.EnumerateObject())
        {
            if (names.Contains(property.Name) && property.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(property.Value.GetString()))
            {
                return property.Value.GetString()!;
            }
        }
        return element.EnumerateObject().Select(property => FindString(property.Value, names)).FirstOrDefault(text => text.Length > 0) ?? "";
    }

    /// <summary>
    /// A pattern type is compatible with a rule when one of its words (4 letters or more, no stop
    /// word) occurs in the rule text.
    /// </summary>
    private static bool PatternMatchesRule(string patternType, string ruleText) =>
        Regex.Split(patternType.ToLowerInvariant(), @"[^a-z0-9\u3400-\u9fff]+")
            .Where(word => word.Length >= 4 && !IsRetrievalStopToken(word))
            .Any(word => ruleText.Contains(word, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The BM25 query of a unit: its sentence, retrieval chain, pattern, roles, functions, tags,
    /// relations, attributes and measurements.
    /// </summary>
    private static string BuildKnowledgeRetrievalQuery(MechanicalLocalUnit unit) =>
        CleanKnowledgeText(string.Join(" ", new[]
        {
            unit.RetrievalSentence,
            ExtractRetrievalChainText(unit.RetrievalChain),
            unit.PatternType,
            string.Join(" ", unit.RetrievalSemanticRoles),
            string.Join(" ", unit.InferredFunctions),
            string.Join(" ", unit.RetrievalFactTags),
            string.Join(" ", unit.RetrievalRelations),
            unit.InferredAttributesText,
            unit.NormalizedMeasurementsText
        }.Where(value => !string.IsNullOrWhiteSpace(value))));

    private static bool ContainsJudgementWords(string text) =>
        JudgementWords.Any(word => (text ?? "").Contains(word, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Raw B-rep ids such as "face_12", "Edge#3" or "body-1".
    /// </summary>
    private static bool ContainsTechnicalBrepReference(string text) =>
        Regex.IsMatch(text ?? "", @"(?<![A-Za-z0-9])(face|edge|body|loop|vertex|coedge)[_#\-]?\d+(?![0-9])", RegexOptions.IgnoreCase);

    /// <summary>
    /// The evidence images of an output directory, in priority order. Family, kind, purpose,
    /// binding refs and labels come from evidence_image_manifest.json where it lists the image;
    /// otherwise the family is inferred from the folder and the refs are the file and folder names.
    /// </summary>
    internal static List<MechanicalEvidenceImage> CollectEvidenceImages(string outputDir)
    {
        if (!Directory.Exists(outputDir))
        {
            return new List<MechanicalEvidenceImage>();
        }

        var manifestPath = Path.Combine(outputDir, "evidence_image_manifest.json");
        var manifest = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(manifestPath))
        {
            using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
            foreach (var entry in ReadArray(document.RootElement, "images"))
            {
                manifest[NormalizePathKey(Path.Combine(outputDir, ReadString(entry, "path")))] = entry.Clone();
            }
        }
        var labels = manifest.ToDictionary(pair => pair.Key, pair => ReadStringArray(pair.Value, "labels"), StringComparer.OrdinalIgnoreCase);

        return EvidenceImageFolders
            .Select(folder => Path.Combine(outputDir, folder))
            .Where(Directory.Exists)
            .SelectMany(folder => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            .Where(path => ContentTypeForImage(path) != "application/octet-stream")
            .Select(path =>
            {
                var fullPath = Path.GetFullPath(path);
                manifest.TryGetValue(NormalizePathKey(fullPath), out var entry);
                var bindingRefs = ReadStringArray(entry, "binding_refs");
                return new MechanicalEvidenceImage
                {
                    Name = BuildEvidenceImageName(fullPath, labels),
                    Url = "/api/mechanical-diagnostics/image?path=" + Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(fullPath))),
                    ImageKind = ReadString(entry, "image_kind"),
                    EvidenceFamily = FirstNonEmpty(ReadString(entry, "evidence_family"), InferLegacyEvidenceFamily(fullPath)),
                    EvidencePurpose = ReadString(entry, "evidence_purpose"),
                    PositionVisibility = ReadString(entry, "position_visibility"),
                    FilePath = fullPath,
                    ContentType = ContentTypeForImage(fullPath),
                    BindingRefs = bindingRefs.Count > 0
                        ? bindingRefs
                        : new List<string> { Path.GetFileNameWithoutExtension(fullPath), Path.GetFileName(Path.GetDirectoryName(fullPath) ?? "") }
                };
            })
            .OrderBy(image => EvidenceImagePriority(image.FilePath))
            .ThenBy(image => image.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Lower comes first: interface images, then part all-face images of functional groups, group
    /// evidence, feature highlights, component highlights and contexts, part images, model views.
    /// </summary>
    private static int EvidenceImagePriority(string path)
    {
        var normalized = path.Replace('\\', '/').ToLowerInvariant();
        var order = new[] { "physical_interfaces/", "all_face_highlights/", "functional_group_evidence/", "feature_highlights/", "component_highlights/", "component_contexts/", "part_images/", "model_images/" };
        var index = Array.FindIndex(order, marker => normalized.Contains(marker));
        return index < 0 ? order.Length + 1 : index;
    }

    /// <summary>
    /// The evidence family of an image that no manifest describes, from its folder.
    /// </summary>
    private static string InferLegacyEvidenceFamily(string path)
    {
        var normalized = path.Replace('\\', '/').ToLowerInvariant();
        if (normalized.Contains("all_face_highlights/") || normalized.Contains("part_images/")
            || normalized.Contains("component_highlights/") || normalized.Contains("component_contexts/"))
        {
            return "part_all_face_surface";
        }
        if (normalized.Contains("physical_interfaces/") || normalized.Contains("functional_group_evidence/"))
        {
            return "assembly_physical_interface";
        }
        return normalized.Contains("feature_highlights/") ? "part_feature_surface" : "";
    }

    private static string NormalizePathKey(string path)
    {
        try
        {
            return Path.GetFullPath(path).Replace('\\', '/').ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            return path.Replace('\\', '/').ToLowerInvariant();
        }
    }
}
