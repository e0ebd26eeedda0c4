/*
 * Provides the diagnostic service's helpers: keyword search over a JSON knowledge index and
 * plain-text knowledge files, lenient readers for JsonNode values, recovery of JSON from free text
 * with fresh fallback objects, and resolution of image, output and context paths. Both search
 * paths split the query with BuildSearchTerms and score each candidate one point per distinct term
 * found, so their scores are comparable. Files are written through WriteJson with the shared
 * JsonOptions. BuildArtifacts and WriteLatestPointer only see what is already on disk, so they
 * belong after outputs are written.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

internal sealed partial class DrawingAssemblyDiagnosticService
{
    /// <summary>
    /// Indented output with snake_case property and dictionary keys, shared by WriteJson for files
    /// and ToPromptJson for prompt text.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Lazily yields one hit per chunk that contains at least one query term, in layer then chunk
    /// order and unsorted by score. For example, terms [hole, tolerance] score 2 on a chunk
    /// mentioning both.
    /// </summary>
    private IEnumerable<JsonObject> SearchDrawingAssemblyKnowledge(string query)
    {
        var indexPath = ResolveDrawingAssemblyKnowledgeIndexPath();
        // A missing index path or file gives an empty sequence rather than an exception.
        if (string.IsNullOrWhiteSpace(indexPath) || !File.Exists(indexPath))
        {
            yield break;
        }

        var root = LoadDrawingAssemblyKnowledgeIndex();
        // Only a root whose "layers" value is an object can be searched; anything else ends the
        // sequence empty.
        if (root?["layers"] is not JsonObject layers)
        {
            yield break;
        }

        var terms = BuildSearchTerms(query);
        if (terms.Count == 0)
        {
            yield break;
        }

        foreach (var layer in layers)
        {
            // Layers that are not objects or lack a "chunks" array are skipped, and OfType drops
            // chunk entries that are not objects.
            if (layer.Value is not JsonObject layerObj || layerObj["chunks"] is not JsonArray chunks)
            {
                continue;
            }

            foreach (var chunk in chunks.OfType<JsonObject>())
            {
                // Matching runs against the whole serialized chunk, so key names and metadata text
                // can match as well as content.
                var searchable = chunk.ToJsonString();
                var score = terms.Sum(term => searchable.Contains(term, StringComparison.OrdinalIgnoreCase) ? 1 : 0);
                if (score <= 0)
                {
                    continue;
                }

                // DeepClone is needed because a JsonNode can have only one parent; attaching the
                // chunk's own nodes here would throw.
                yield return new JsonObject
                {
                    ["source_file"] = indexPath,
                    ["source_type"] = "drawing_assembly_diagnostic_index",
                    ["score"] = score,
                    ["layer"] = layer.Key,
                    ["layer_name"] = JsonString(layerObj["name"]),
                    ["chunk_id"] = JsonString(chunk["chunk_id"]),
                    ["dynamic_scout_block"] = JsonString(chunk["dynamic_scout_block"]),
                    ["retrieval_metadata"] = chunk["retrieval_metadata"]?.DeepClone(),
                    ["content"] = chunk["content"]?.DeepClone()
                };
            }
        }
    }

    /// <summary>
    /// Collects at most three chunk CSVs found under any drawing_index folder below the agent root,
    /// plus the taboo index when it exists, then removes duplicates case-insensitively.
    /// </summary>
    private IReadOnlyList<string> ResolveKnowledgeFiles()
    {
        var files = new List<string>();
        // Backslashes are turned into forward slashes so the folder test also matches Windows
        // paths.
        files.AddRange(Directory.EnumerateFiles(_paths.Agent4Root, "chapter6_chunks_v1.csv", SearchOption.AllDirectories)
            .Where(path => path.Replace('\\', '/').Contains("/drawing_index/", StringComparison.OrdinalIgnoreCase))
            .Take(3));
        var tabooIndexPath = Path.Combine(_paths.MechanicalKnowledgeIndexRoot, "mechanical_design_taboo_diagnostic_index.json");
        if (File.Exists(tabooIndexPath))
        {
            files.Add(tabooIndexPath);
        }

        return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Scores lines the same way as the index search, reading lazily and stopping after 50,000
    /// lines. Hit text carries the 1-based line number, as in "L12: ...", and is cut to 900
    /// characters.
    /// </summary>
    private IEnumerable<KnowledgeHit> SearchFile(string file, string query)
    {
        var terms = BuildSearchTerms(query);
        if (terms.Count == 0)
        {
            yield break;
        }

        var lineNo = 0;
        foreach (var line in File.ReadLines(file).Take(50_000))
        {
            lineNo++;
            var text = line.Trim();
            // Trimmed lines under 10 characters never produce a hit.
            if (text.Length < 10)
            {
                continue;
            }

            var score = terms.Sum(term => text.Contains(term, StringComparison.OrdinalIgnoreCase) ? 1 : 0);
            if (score > 0)
            {
                yield return new KnowledgeHit(file, score, $"L{lineNo}: {Truncate(text, 900)}");
            }
        }
    }

    /// <summary>
    /// Splits on whitespace, ASCII and full-width punctuation and brackets, drops terms under 2
    /// characters, removes case-insensitive duplicates and keeps the first 16. For example, "hole,
    /// slot; hole A" gives [hole, slot]. An empty query gives an empty list, which makes both
    /// searches yield nothing.
    /// </summary>
    private static List<string> BuildSearchTerms(string query)
    {
        return Regex.Split(query, @"[\s,;:/\\|，。；、（）()\[\]{}<>]+")
            .Select(term => term.Trim())
            .Where(term => term.Length >= 2)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(16)
            .ToList();
    }

    /// <summary>
    /// Returns a string value's text, "" for a null node, and raw JSON text for objects, arrays and
    /// non-string values such as numbers, where GetValue&lt;string&gt; throws.
    /// </summary>
    private static string JsonString(JsonNode? node)
    {
        if (node is null)
        {
            return "";
        }

        try
        {
            return node is JsonValue value ? value.GetValue<string?>() ?? "" : node.ToJsonString();
        }
        catch
        {
            return node.ToJsonString();
        }
    }

    /// <summary>
    /// Gives 0 for null, non-value nodes, and values that cannot be read as an int, such as
    /// strings.
    /// </summary>
    private static int JsonInt(JsonNode? node)
    {
        try
        {
            return node is JsonValue value ? value.GetValue<int>() : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Reads numbers directly and numeric strings with the invariant culture, so "2.5" parses the
    /// same on any machine locale. Everything else returns null rather than 0, so callers can tell
    /// an absent value from zero.
    /// </summary>
    private static double? JsonDouble(JsonNode? node)
    {
        try
        {
            if (node is not JsonValue value)
            {
                return null;
            }

            if (value.TryGetValue<double>(out var parsed))
            {
                return parsed;
            }

            if (value.TryGetValue<string?>(out var text) &&
                double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var fromText))
            {
                return fromText;
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Tries the body of the first fenced code block first, then the span from the first '{' to the
    /// last '}'. The first candidate that parses is returned, and a candidate that parses to null
    /// returns the fallback at once. If nothing parses, the fallback is returned. For example,
    /// "Result: {"a":1} done" gives {"a":1}.
    /// </summary>
    private static JsonNode ExtractJsonOrFallback(string text, JsonNode fallback)
    {
        var candidates = new List<string>();
        var fenced = Regex.Match(text, "```(?:json)?\\s*([\\s\\S]*?)```", RegexOptions.IgnoreCase);
        if (fenced.Success)
        {
            candidates.Add(fenced.Groups[1].Value);
        }

        var first = text.IndexOf('{');
        var last = text.LastIndexOf('}');
        if (first >= 0 && last > first)
        {
            // The range end is exclusive, hence last + 1 to keep the closing brace.
            candidates.Add(text[first..(last + 1)]);
        }

        foreach (var candidate in candidates)
        {
            try
            {
                return JsonNode.Parse(candidate) ?? fallback;
            }
            catch
            {
            }
        }

        return fallback;
    }

    /// <summary>
    /// Builds a new object on every call, so a caller can modify it without affecting later
    /// fallbacks. The observation and risk arrays start empty; the need arrays carry preset text.
    /// </summary>
    private static JsonNode BuildFallbackProbe()
    {
        return new JsonObject
        {
            ["schema"] = "agent4.drawing_assembly.ai_view_probe.v1",
            ["visual_observations"] = new JsonArray(),
            ["format_check_needs"] = new JsonArray("线型、线宽、文字高度、尺寸样式结构化事实"),
            ["annotation_check_needs"] = new JsonArray("尺寸、公差、粗糙度、基准、技术要求抽取事实和三维配合关系"),
            ["representation_check_needs"] = new JsonArray("孔、槽、内部结构、剖视和局部剖视需求的三维事实"),
            ["needed_3d_facts"] = new JsonArray("组件功能、配合关系、孔组和内部结构"),
            ["needed_dwg_facts"] = new JsonArray("尺寸、公差、粗糙度、文字、图层、线型、视图区域"),
            ["risk_areas"] = new JsonArray()
        };
    }

    /// <summary>
    /// Also built fresh on each call: three empty error arrays under the schema id.
    /// </summary>
    private static JsonNode BuildFallbackCandidates()
    {
        return new JsonObject
        {
            ["schema"] = "agent4.drawing_assembly.layered_candidate_issues.v1",
            ["format_errors"] = new JsonArray(),
            ["annotation_errors"] = new JsonArray(),
            ["representation_errors"] = new JsonArray()
        };
    }

    /// <summary>
    /// Puts the student view first and the ownership image second, each with a content type taken
    /// from its extension. Nothing here checks that the files exist.
    /// </summary>
    private static IReadOnlyList<MechanicalEvidenceImage> BuildImagePair(DrawingAssemblyViewInput input)
    {
        return
        [
            new MechanicalEvidenceImage
            {
                Name = "学生原始装配图视图",
                FilePath = input.StudentViewImage,
                ContentType = ContentTypeForImage(input.StudentViewImage)
            },
            new MechanicalEvidenceImage
            {
                Name = "归属信息图/上色图",
                FilePath = input.OwnershipImage,
                ContentType = ContentTypeForImage(input.OwnershipImage)
            }
        ];
    }

    /// <summary>
    /// An explicit path wins and is made absolute after trimming spaces and quotes. Otherwise each
    /// image under workDir scores the number of hints found in its path; the highest score wins and
    /// ties go to the shorter path. For example, hints [student, view] prefer "student_view.png"
    /// (2) over "student.png" (1). No match at all gives "".
    /// </summary>
    private static string ResolveImagePath(string requested, string workDir, IReadOnlyList<string> hints)
    {
        if (!string.IsNullOrWhiteSpace(requested))
        {
            return Path.GetFullPath(requested.Trim().Trim('"'));
        }

        if (string.IsNullOrWhiteSpace(workDir) || !Directory.Exists(workDir))
        {
            return "";
        }

        var best = Directory.EnumerateFiles(workDir, "*.*", SearchOption.AllDirectories)
            .Where(IsImagePath)
            .Select(path => new
            {
                Path = path,
                Score = hints.Count(hint => path.Contains(hint, StringComparison.OrdinalIgnoreCase))
            })
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Path.Length)
            .FirstOrDefault(item => item.Score > 0);

        return best?.Path ?? "";
    }

    /// <summary>
    /// Checks run in a fixed order: empty path, then missing file, then non-image extension, each
    /// with its own exception.
    /// </summary>
    private static void EnsureImageFile(string path, string name)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new FileNotFoundException($"{name} 不能为空。请提供学生原始视图 PNG 和归属/上色 PNG。");
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"{name} 不存在：{path}");
        }

        if (!IsImagePath(path))
        {
            throw new InvalidOperationException($"{name} 必须是图片文件，不能是 DWG：{path}");
        }
    }

    /// <summary>
    /// Without an explicit directory, a timestamped folder with one-second resolution is used, so
    /// two runs in the same second share it. The directory and its "input" subfolder are both
    /// created; existing ones are kept.
    /// </summary>
    private string PrepareOutputDir(string requested, string defaultRuntimeSubdir = "drawing-assembly-diagnostics")
    {
        var dir = string.IsNullOrWhiteSpace(requested)
            ? Path.Combine(_paths.RuntimeDir, defaultRuntimeSubdir, DateTime.Now.ToString("yyyyMMdd_HHmmss"))
            : Path.GetFullPath(requested.Trim().Trim('"'));
        Directory.CreateDirectory(dir);
        Directory.CreateDirectory(Path.Combine(dir, "input"));
        return dir;
    }

    private static string ResolveOptionalDir(string path)
    {
        return string.IsNullOrWhiteSpace(path) ? "" : Path.GetFullPath(path.Trim().Trim('"'));
    }

    /// <summary>
    /// An explicit directory wins. Otherwise the method looks for a section_brep_report.json whose
    /// "Path" resolves to the same model path (case-insensitive) and returns that report's folder.
    /// Paths containing external_interface are tried first, then the most recently written.
    /// Unreadable or malformed reports are skipped, and when nothing matches the method returns
    /// fallbackDir.
    /// </summary>
    private string ResolveMechanicalContextDir(string requestedDir, string modelPath, string fallbackDir)
    {
        var explicitDir = ResolveOptionalDir(requestedDir);
        if (!string.IsNullOrWhiteSpace(explicitDir))
        {
            return explicitDir;
        }

        if (!Directory.Exists(_paths.RuntimeDir))
        {
            return fallbackDir;
        }

        var normalizedModel = Path.GetFullPath(modelPath);
        var reports = Directory.EnumerateFiles(_paths.RuntimeDir, "section_brep_report.json", SearchOption.AllDirectories)
            .OrderByDescending(path => path.Replace('\\', '/').Contains("external_interface", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(File.GetLastWriteTimeUtc);
        foreach (var report in reports)
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(report));
                var candidate = ReadJsonString(doc.RootElement, "Path");
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                var candidateFull = Path.GetFullPath(candidate);
                if (string.Equals(candidateFull, normalizedModel, StringComparison.OrdinalIgnoreCase))
                {
                    return Path.GetDirectoryName(report) ?? fallbackDir;
                }
            }
            catch
            {
            }
        }

        return fallbackDir;
    }

    private static string ResolveOptionalFile(string path)
    {
        return string.IsNullOrWhiteSpace(path) ? "" : Path.GetFullPath(path.Trim().Trim('"'));
    }

    /// <summary>
    /// The comparison ignores case; DWG and other extensions return false.
    /// </summary>
    private static bool IsImagePath(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".webp";
    }

    /// <summary>
    /// Any extension other than jpg, jpeg or webp, including unknown ones, maps to image/png.
    /// </summary>
    private static string ContentTypeForImage(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            _ => "image/png"
        };
    }

    private static string ToPromptJson(JsonNode node, int maxLength)
    {
        var json = node.ToJsonString(JsonOptions);
        return Truncate(json, maxLength);
    }

    /// <summary>
    /// The result can exceed maxLength by the marker's length. Null, empty or short text comes back
    /// unchanged.
    /// </summary>
    private static string Truncate(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
        {
            return text;
        }

        return text[..maxLength] + "\n...TRUNCATED...";
    }

    /// <summary>
    /// Returns the first value with non-whitespace content, trimmed, or "" when there is none.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return "";
    }

    /// <summary>
    /// Returns "" for non-objects, missing properties and JSON null. Other values go through
    /// ToString, so strings give their text and numbers their raw JSON text.
    /// </summary>
    private static string ReadString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return "";
        }

        return value.ToString();
    }

    /// <summary>
    /// Creates the parent folder first and writes UTF-8 without a byte order mark.
    /// </summary>
    private static void WriteJson(string path, object data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        File.WriteAllText(path, JsonSerializer.Serialize(data, JsonOptions), new UTF8Encoding(false));
    }

    private delegate JsonObject LineStyleCheck(DwgLineUse line);

    /// <summary>
    /// Lists every .json and .md file below outputDir, sorted by full path, with names relative to
    /// outputDir using forward slashes, as in "input/probe.json".
    /// </summary>
    private List<DrawingAssemblyArtifact> BuildArtifacts(string outputDir)
    {
        return Directory.EnumerateFiles(outputDir, "*.*", SearchOption.AllDirectories)
            .Where(path => path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            .Select(path => new FileInfo(path))
            .OrderBy(file => file.FullName)
            .Select(file => new DrawingAssemblyArtifact
            {
                Name = Path.GetRelativePath(outputDir, file.FullName).Replace('\\', '/'),
                FilePath = file.FullName,
                Exists = file.Exists,
                Length = file.Exists ? file.Length : 0,
                LastModified = file.Exists ? file.LastWriteTime : null
            })
            .ToList();
    }

    /// <summary>
    /// Overwrites latest.json under the subdir root with the given directory and the current local
    /// time, so the last call wins.
    /// </summary>
    private void WriteLatestPointer(string outputDir, string defaultRuntimeSubdir = "drawing-assembly-diagnostics")
    {
        var root = Path.Combine(_paths.RuntimeDir, defaultRuntimeSubdir);
        Directory.CreateDirectory(root);
        WriteJson(Path.Combine(root, "latest.json"), new { ok = true, output_dir = outputDir, updated_at = DateTimeOffset.Now });
    }
}
