/*
 * Produces a rule-based line-style report for one exported drawing directory.
 * BuildLineStyleRuleCheck reads several JSON arrays from the directory and turns them into
 * DwgLineUse evidence grouped into line classes. Each class goes through AddLineStyleBucket, which
 * deduplicates the lines and runs a check delegate on each, or through AddIssueBucket for issues
 * that are already built. Both append tagged issues to one shared list, so the order of the bucket
 * calls sets the issue order. The string-matching predicates decide heaviness and style from
 * linetype, lineweight and style text, and the bounds helpers build axis-aligned boxes from point
 * arrays.
 */
using Microsoft.AspNetCore.Http;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

internal sealed partial class DrawingAssemblyDiagnosticService
{
    /// <summary>
    /// Only the start, end and center nodes that parse as points are used, and the box is their
    /// min/max. For example, start [0,5] and end [10,2] give (0,2)–(10,5). A center alone gives a
    /// zero-size box, and if no node parses the result is Empty.
    /// </summary>
    private static DwgEntityBounds ReadBoundsFromPoints(JsonObject obj)
    {
        var points = new[] { obj["start"], obj["end"], obj["center"] }
            .Select(ReadPointNode)
            .Where(point => point.HasValue)
            .Select(point => point!.Value)
            .ToList();
        if (points.Count == 0)
        {
            return DwgEntityBounds.Empty;
        }

        return new DwgEntityBounds(
            points.Min(point => point.x),
            points.Min(point => point.y),
            points.Max(point => point.x),
            points.Max(point => point.y));
    }

    /// <summary>
    /// Needs a JSON array with at least two items, and any third item such as z is ignored. If
    /// either coordinate fails to read through JsonDouble, the whole point is null, so a
    /// half-readable point never adds a stray axis value.
    /// </summary>
    private static (double x, double y)? ReadPointNode(JsonNode? node)
    {
        if (node is not JsonArray array || array.Count < 2)
        {
            return null;
        }

        var x = JsonDouble(array[0]);
        var y = JsonDouble(array[1]);
        return x is null || y is null ? null : (x.Value, y.Value);
    }

    /// <summary>
    /// Boxes that are not IsValid are dropped before the min/max. This keeps Empty inputs from
    /// pulling the union toward their sentinel values, and when nothing is valid the result is
    /// Empty too.
    /// </summary>
    private static DwgEntityBounds UnionBounds(IEnumerable<DwgEntityBounds> bounds)
    {
        var valid = bounds.Where(item => item.IsValid).ToList();
        if (valid.Count == 0)
        {
            return DwgEntityBounds.Empty;
        }

        return new DwgEntityBounds(
            valid.Min(item => item.MinX),
            valid.Min(item => item.MinY),
            valid.Max(item => item.MaxX),
            valid.Max(item => item.MaxY));
    }

    /// <summary>
    /// The padding is the larger of 4 and 35% of the longer side, so a 10 × 2 box gets max(4, 3.5)
    /// = 4. After Expanded, any side still shorter than 12 is widened by half the shortfall at each
    /// end. For example, a width of 9 gets padX 1.5, which keeps the box centered.
    /// </summary>
    private static DwgEntityBounds ExpandIssueBounds(DwgEntityBounds bounds)
    {
        var pad = Math.Max(4, Math.Max(bounds.MaxX - bounds.MinX, bounds.MaxY - bounds.MinY) * 0.35);
        var expanded = bounds.Expanded(pad);
        var minSize = 12d;
        var padX = Math.Max(0, minSize - (expanded.MaxX - expanded.MinX)) / 2d;
        var padY = Math.Max(0, minSize - (expanded.MaxY - expanded.MinY)) / 2d;

        return new DwgEntityBounds(
            expanded.MinX - padX,
            expanded.MinY - padY,
            expanded.MaxX + padX,
            expanded.MaxY + padY);
    }

    /// <summary>
    /// When the directory is missing, the skeleton is returned with available false and empty
    /// classes and issues, and without a summary.
    /// </summary>
    private JsonNode? BuildLineStyleRuleCheck(string dir)
    {
        var result = new JsonObject
        {
            ["schema"] = "agent4.drawing_assembly.line_style_rule_check.v1",
            ["source_dir"] = dir,
            ["available"] = Directory.Exists(dir),
            ["policy"] = "programmatic_rule_check_no_ai",
            ["notes"] = new JsonArray
            {
                "Classify drawing lines by deterministic DWG geometry/entity rules before checking line style.",
                "Visible outlines are treated as normally heavy; this checker focuses on line classes that should be thin, hidden, or center style.",
                "Thread root lines use geometric pair rules, including missing-line detection for probable screw/bolt contours."
            },
            ["classes"] = new JsonArray(),
            ["issues"] = new JsonArray()
        };
        if (!Directory.Exists(dir))
        {
            return result;
        }

        var entityCommon = ReadJsonArray(Path.Combine(dir, "entities-common.json"));
        var primitiveGeometry = ReadJsonArray(Path.Combine(dir, "geometry.json"));
        var unknownEntities = ReadJsonArray(Path.Combine(dir, "unknown-entities.json"));
        var dimensions = ReadJsonArray(Path.Combine(dir, "dimensions.json"));
        var normalizedGeometryPath = Path.Combine(dir, "main-view-normalized-geometry.json");
        // The main-view file wins when it exists. Otherwise the general normalized file is used,
        // and summary.source_scope records the file name that was actually read.
        if (!File.Exists(normalizedGeometryPath))
        {
            normalizedGeometryPath = Path.Combine(dir, "normalized-geometry.json");
        }

        var normalizedGeometry = ReadJsonArray(normalizedGeometryPath);
        // Keeps every kind of normalized element. The next list parses the same elements again but
        // keeps only kind "line", and most detectors take that narrower list.
        var normalizedLines = normalizedGeometry.Select((item, index) =>
                DwgLineUse.FromElement(item, "normalized_geometry", index)).Where(item => item is not null)
            .Cast<DwgLineUse>()
            .ToList();
        var visibleNormalizedLines = normalizedGeometry.Select((item, index) =>
                DwgLineUse.FromElement(item, "normalized_geometry", index)).Where(item => item is not null &&
                                                                                           item!.Kind.Equals("line", StringComparison.OrdinalIgnoreCase))
            .Cast<DwgLineUse>()
            .ToList();
        // The index passed to FromElement later is the position in this joined list, not the
        // position within its own file.
        var rawEntities = entityCommon.Concat(primitiveGeometry).Concat(unknownEntities).ToList();
        var allIssues = new List<JsonObject>();
        var buckets = (JsonArray)result["classes"]!;
        // Hatch evidence comes only from geometry.json elements whose kind is "hatch".
        var hatchGeometry = primitiveGeometry.Select((item, index) =>
                DwgLineUse.FromElement(item, "hatch_entity", index, "hatch entity represents section hatching"))
            .Where(item => item is not null && string.Equals(item.Kind, "hatch", StringComparison.OrdinalIgnoreCase))
            .Cast<DwgLineUse>()
            .ToList();
        // Computed once and shared by the section-hatch and section-boundary detections, so both
        // classes work from the same hatch grouping.
        var sectionHatchGroups = DetectSectionHatchGroups(visibleNormalizedLines);

        // Bucket order is fixed here. It decides the order of classes in the report and which
        // issues fall inside the 200-issue cap. Hatch entities come before detected hatch lines,
        // so deduplication keeps the entity version.
        AddLineStyleBucket(buckets, allIssues, "section_hatch_lines", "剖面线", "细实线",
            hatchGeometry.Concat(DetectSectionHatchLines(sectionHatchGroups)), CheckThinContinuous,
            "几何规则：一组相近、倾斜且平行的重复线按剖面线处理");
        AddLineStyleBucket(buckets, allIssues, "section_or_local_boundary_lines", "剖视/局部视图分界线", "细实线",
            DetectSectionBoundaryLines(visibleNormalizedLines, sectionHatchGroups).Concat(DetectSectionBoundaryCurves(normalizedLines, hatchGeometry)), CheckThinContinuous,
            "几何规则：剖面区域外围的包围线、样条曲线和圆弧按剖视或局部视图分界线处理");
        AddLineStyleBucket(buckets, allIssues, "center_axis_lines", "中心线和轴线", "细点画线",
            DetectCenterAxisLines(visibleNormalizedLines, normalizedLines), CheckThinCenterLine,
            "规则：CAD 明确为中心线/点画线，或线条通过圆、圆弧、孔系中心，或满足回转体轴线的几何条件时，按中心线或轴线处理");
        AddLineStyleBucket(buckets, allIssues, "hidden_lines", "不可见轮廓线", "细虚线",
            DetectHiddenLines(visibleNormalizedLines), CheckThinHiddenLine,
            "结构化规则：CAD 图元线型字段显示为 hidden/dashed 的线按不可见轮廓线处理");
        // Every dimension element that parses is taken as evidence, with no further filter, and
        // lines detected from exploded geometry are added after it.
        AddLineStyleBucket(buckets, allIssues, "dimension_extension_lines", "尺寸线、尺寸界线和尺寸标注对象", "细实线",
            dimensions.Select((item, index) =>
                    DwgLineUse.FromElement(item, "dimension_entity", index, "dimension entity object type"))
                .Where(item => item is not null)
                .Cast<DwgLineUse>()
                .Concat(DetectDimensionLines(visibleNormalizedLines)), CheckThinContinuous,
            "实体规则：AutoCAD 尺寸对象及被打散后的尺寸几何线按尺寸线/尺寸界线处理");
        // Raw entities from all three source files are parsed with the leader source tag, but only
        // those that IsLeaderEntity accepts are kept.
        AddLineStyleBucket(buckets, allIssues, "leader_lines", "引出线和指引线", "细实线",
            rawEntities.Select((item, index) => DwgLineUse.FromElement(item, "leader_entity", index,
                    "leader/callout entity object type"))
                .Where(item => item is not null && IsLeaderEntity(item))
                .Cast<DwgLineUse>()
                .Concat(DetectLeaderGeometry(visibleNormalizedLines)), CheckThinContinuous,
            "实体/几何规则：AutoCAD 引线对象及短折线连接形成的指引线按引出线处理");
        AddLineStyleBucket(buckets, allIssues, "gear_pitch_related_lines", "齿轮分度圆线/基准线", "细点画线",
            DetectGearPitchLines(normalizedLines), CheckThinCenterLine,
            "归属规则：仅在结构化归属或语义字段指向齿轮分度圆/基准几何时判定");
        AddLineStyleBucket(buckets, allIssues, "thread_root_lines", "螺纹牙底线", "细实线",
            DetectThreadRootLines(visibleNormalizedLines), CheckThinContinuous,
            "几何规则：两条对称轴向线，间距不超过 30 mm，附近存在更大的同轴外轮廓线对");
        // Missing thread root lines are not tested for style. The detector yields finished issues,
        // so they skip the check delegate.
        AddIssueBucket(buckets, allIssues, "thread_root_lines_missing", "缺少螺纹牙底线", "两条内侧细实线螺纹牙底线",
            DetectMissingThreadRootLineIssues(visibleNormalizedLines),
            "几何规则：疑似螺钉/螺栓轴向外轮廓存在，但未找到内侧螺纹牙底线线对");

        var issues = (JsonArray)result["issues"]!;
        // Only the first 200 issues are copied into the report, while summary.issue_count still
        // counts all of them. A JsonNode can have only one parent, so each array receives its own
        // clone.
        foreach (var issue in allIssues.Take(200))
        {
            issues.Add(issue.DeepClone());
        }

        result["summary"] = new JsonObject
        {
            ["checked_class_count"] = buckets.Count,
            ["issue_count"] = allIssues.Count,
            ["normalized_line_count"] = visibleNormalizedLines.Count,
            ["source_scope"] = Path.GetFileName(normalizedGeometryPath),
            ["max_reported_issues"] = 200
        };

        return result;
    }

    /// <summary>
    /// Runs the check on each deduplicated line. Each issue it returns is tagged with the class
    /// metadata, added to the shared list, and also cloned into the bucket's own issues array.
    /// checked_count counts lines after deduplication, and evidence_sample holds at most the first
    /// 60 of them.
    /// </summary>
    private static void AddLineStyleBucket(JsonArray buckets, List<JsonObject> allIssues, string lineClass,
        string label, string expectedStyle, IEnumerable<DwgLineUse> rawEvidence, LineStyleCheck check, string note = "")
    {
        var evidenceLines = DeduplicateLineEvidence(rawEvidence).ToList();
        var issueLines = new JsonArray();
        foreach (var line in evidenceLines)
        {
            var issue = check(line);
            if (issue is null)
            {
                continue;
            }

            // Tags are added after the check returns, so one check function can serve several
            // classes. The same object stays in allIssues, so it keeps these tags.
            issue["line_class"] = lineClass;
            issue["line_label"] = label;
            issue["expected_style"] = expectedStyle;
            allIssues.Add(issue);
            issueLines.Add(issue.DeepClone());
        }

        var sample = new JsonArray();
        foreach (var item in evidenceLines.Take(60))
        {
            sample.Add(item.ToJson());
        }

        buckets.Add(new JsonObject
        {
            ["line_class"] = lineClass,
            ["label"] = label,
            ["expected_style"] = expectedStyle,
            ["checked_count"] = evidenceLines.Count,
            ["issue_count"] = issueLines.Count,
            ["note"] = note,
            ["evidence_sample"] = sample,
            ["issues"] = issueLines
        });
    }

    /// <summary>
    /// Lazy, first occurrence wins. StableKey values are compared ignoring case, so two keys that
    /// differ only in letter case count as one line.
    /// </summary>
    private static IEnumerable<DwgLineUse> DeduplicateLineEvidence(IEnumerable<DwgLineUse> lines)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            var key = line.StableKey;
            if (seen.Add(key))
            {
                yield return line;
            }
        }
    }

    /// <summary>
    /// There is no evidence list here, so checked_count equals issue_count and the sample is empty.
    /// The incoming issue objects are tagged in place.
    /// </summary>
    private static void AddIssueBucket(JsonArray buckets, List<JsonObject> allIssues, string lineClass, string label,
        string expectedStyle, IEnumerable<JsonObject> rawIssues, string note = "")
    {
        var issues = new JsonArray();
        foreach (var issue in rawIssues)
        {
            issue["line_class"] = lineClass;
            issue["line_label"] = label;
            issue["expected_style"] = expectedStyle;
            allIssues.Add(issue);
            issues.Add(issue.DeepClone());
        }

        buckets.Add(new JsonObject
        {
            ["line_class"] = lineClass,
            ["label"] = label,
            ["expected_style"] = expectedStyle,
            ["checked_count"] = issues.Count,
            ["issue_count"] = issues.Count,
            ["note"] = note,
            ["evidence_sample"] = new JsonArray(),
            ["issues"] = issues
        });
    }

    /// <summary>
    /// Only weight matters for this class. A thin line passes whatever its linetype is, and a heavy
    /// one is a high-confidence issue.
    /// </summary>
    private static JsonObject? CheckThinContinuous(DwgLineUse line)
    {
        if (!UsesHeavyStyle(line))
        {
            return null;
        }

        return BuildLineStyleIssue(line, "heavy_line_used_for_thin_continuous_line",
            "该类线条应使用细实线，但当前 CAD 线型/线宽表现为粗线。", "high");
    }

    /// <summary>
    /// Order matters, because the combined case has to be tested before either single case. An
    /// explicit continuous, heavy line is a high issue. An explicit continuous line that is not
    /// heavy is medium, such as "CONTINUOUS" with lineweight 25. A heavy line with another linetype
    /// is high. A thin line with no continuous linetype passes, including one with no linetype at
    /// all.
    /// </summary>
    private static JsonObject? CheckThinCenterLine(DwgLineUse line)
    {
        if (UsesExplicitContinuous(line) && UsesHeavyStyle(line))
        {
            return BuildLineStyleIssue(line, "coarse_continuous_line_used_for_center_or_axis_line",
                "该类线条应使用细点画线，但当前画成了粗实线。", "high");
        }

        if (UsesExplicitContinuous(line))
        {
            return BuildLineStyleIssue(line, "continuous_line_used_for_center_or_axis_line",
                "该类线条应使用点画线线型，但当前 CAD 线型为实线。", "medium");
        }

        if (UsesHeavyStyle(line))
        {
            return BuildLineStyleIssue(line, "heavy_line_used_for_center_or_axis_line",
                "该类线条应为细线，但当前 CAD 线宽表现为粗线。", "high");
        }

        return null;
    }

    /// <summary>
    /// Uses the same three-step order and confidence levels as the center-line check, but with
    /// hidden-line issue types and wording.
    /// </summary>
    private static JsonObject? CheckThinHiddenLine(DwgLineUse line)
    {
        if (UsesExplicitContinuous(line) && UsesHeavyStyle(line))
        {
            return BuildLineStyleIssue(line, "coarse_continuous_line_used_for_hidden_line",
                "该类线条应使用细虚线，但当前画成了粗实线。", "high");
        }

        if (UsesExplicitContinuous(line))
        {
            return BuildLineStyleIssue(line, "continuous_line_used_for_hidden_line",
                "该类线条应使用虚线线型，但当前 CAD 线型为实线。", "medium");
        }

        if (UsesHeavyStyle(line))
        {
            return BuildLineStyleIssue(line, "heavy_line_used_for_hidden_line",
                "该类线条应为细线，但当前 CAD 线宽表现为粗线。", "high");
        }

        return null;
    }

    /// <summary>
    /// Copies the line's identity, style fields and geometry into a standalone object. The bucket
    /// helpers then add class tags to it, so it does not depend on the DwgLineUse.
    /// </summary>
    private static JsonObject BuildLineStyleIssue(DwgLineUse line, string issueType, string reason, string confidence)
    {
        return new JsonObject
        {
            ["issue_type"] = issueType,
            ["reason"] = reason,
            ["confidence"] = confidence,
            ["handle"] = line.Handle,
            ["source_handles"] = new JsonArray(line.SourceHandles.Select(handle => (JsonNode?)JsonValue.Create(handle))
                .ToArray()),
            ["object_name"] = line.ObjectName,
            ["kind"] = line.Kind,
            ["source"] = line.Source,
            ["layer"] = line.Layer,
            ["linetype"] = line.Linetype,
            ["lineweight"] = line.Lineweight,
            ["style_key"] = line.StyleKey,
            ["ownership_text"] = line.OwnershipText,
            ["rule_reason"] = line.RuleReason,
            ["geometry"] = line.GeometryJson()
        };
    }

    /// <summary>
    /// This is a whole-string match that ignores case. A null, empty or by-layer linetype does not
    /// count as explicitly continuous.
    /// </summary>
    private static bool UsesExplicitContinuous(DwgLineUse line)
    {
        return string.Equals(line.Linetype, "Continuous", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(line.Linetype, "CONTINUOUS", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(line.Linetype, "CONT", StringComparison.OrdinalIgnoreCase);
    }

    private static bool UsesHeavyStyle(DwgLineUse line)
    {
        // A null lineweight fails this pattern and falls through to the text test. A value of 30
        // is heavy, while 25 is decided by the style text alone.
        if (line.Lineweight is >= 30)
        {
            return true;
        }

        var style = line.StyleText;
        // Matching is by substring, so any style text that contains 粗 counts as heavy.
        return ContainsAny(style, "HEAVY", "THICK", "BOLD", "WIDE", "COARSE", "粗", "粗实线", "轮廓线");
    }

    /// <summary>
    /// Checks the combined style text, not only the linetype, so layer or other descriptive text
    /// can also match.
    /// </summary>
    private static bool LooksLikeCenterAxis(DwgLineUse line)
    {
        return ContainsAny(line.StyleText, "CENTER", "CENTRE", "CENTERLINE", "AXIS", "DASHDOT", "CHAIN", "轴线", "中心线",
            "点画线", "分度圆");
    }

    private static bool LooksLikeHiddenLine(DwgLineUse line)
    {
        // Because matching is by substring, text containing DASHDOT also matches DASH here, as
        // well as in LooksLikeCenterAxis.
        return ContainsAny(line.StyleText, "HIDDEN", "DASH", "DASHED", "INVISIBLE", "不可见", "隐藏", "虚线");
    }

    private static bool LooksLikeDimensionLine(DwgLineUse line)
    {
        return ContainsAny(line.StyleText, "DIM", "DIMENSION", "EXTENSION", "尺寸", "尺寸线", "尺寸界线", "标注");
    }

    private static bool LooksLikeLeaderLine(DwgLineUse line)
    {
        return ContainsAny(line.StyleText, "LEADER", "CALLOUT", "NOTE", "指引", "引出", "引线");
    }

    private static bool LooksLikeGearPitchLine(DwgLineUse line)
    {
        return ContainsAny(line.StyleText, "GEAR", "PITCH", "PCD", "齿轮", "分度圆");
    }

    private static bool LooksLikeBoundaryMarker(DwgLineUse line)
    {
        return ContainsAny(line.StyleText, "BOUNDARY", "BREAK", "BROKEN", "SECTION", "LOCAL", "WAVE", "ZIGZAG", "分界",
            "边界", "断裂", "局部", "剖");
    }

    /// <summary>
    /// Returns false for null or whitespace input and when no needles are given. Otherwise any
    /// needle found as a substring, ignoring case, is enough.
    /// </summary>
    private static bool ContainsAny(string? value, params string[] needles)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return needles.Any(needle => value.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Unlike LooksLikeCenterAxis, this looks only at the linetype field, so a center-style layer
    /// name alone does not satisfy it.
    /// </summary>
    private static bool UsesCenterLinetype(DwgLineUse line)
    {
        return ContainsAny(line.Linetype, "CENTER", "CENTRE", "DASHDOT", "CHAIN");
    }

    private static bool UsesHiddenLinetype(DwgLineUse line)
    {
        return ContainsAny(line.Linetype, "HIDDEN", "DASH", "DASHED");
    }

    /// <summary>
    /// Object names such as rotated or aligned dimension types match through the "Dimension"
    /// substring, even when Kind says something else.
    /// </summary>
    private static bool IsDimensionEntity(DwgLineUse line)
    {
        return string.Equals(line.Kind, "dimension", StringComparison.OrdinalIgnoreCase) ||
               line.ObjectName.Contains("Dimension", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLeaderEntity(DwgLineUse line)
    {
        return string.Equals(line.Kind, "leader", StringComparison.OrdinalIgnoreCase) ||
               line.ObjectName.Contains("Leader", StringComparison.OrdinalIgnoreCase) ||
               line.ObjectName.Contains("MLeader", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAnnotationEntity(DwgLineUse line)
    {
        return IsDimensionEntity(line) || IsLeaderEntity(line);
    }

    /// <summary>
    /// Looks only at OwnershipText, not at the style text that LooksLikeGearPitchLine checks, so a
    /// layer name alone never claims gear ownership.
    /// </summary>
    private static bool IsStructuredGearOwnership(DwgLineUse line)
    {
        return !string.IsNullOrWhiteSpace(line.OwnershipText) &&
               ContainsAny(line.OwnershipText, "GEAR", "齿轮", "分度圆", "PITCH", "PCD");
    }

    /// <summary>
    /// Needs gear ownership plus either a pitch or reference term or a center linetype. PITCH and
    /// PCD appear in both lists, so ownership text containing either one meets both parts alone.
    /// REF is a substring, so it also matches any text containing REFERENCE.
    /// </summary>
    private static bool IsGearPitchRole(DwgLineUse line)
    {
        return IsStructuredGearOwnership(line) &&
               (ContainsAny(line.OwnershipText, "PITCH", "PCD", "REFERENCE", "REF", "分度圆", "基准") ||
                UsesCenterLinetype(line));
    }
}
