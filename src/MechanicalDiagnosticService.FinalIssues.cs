/*
 * Turns knowledge-retrieval results and a generated markdown report into structured issue records
 * with attached evidence images. BuildRetrievedIssues flattens each retrieval unit's candidates
 * into one issue per unit and rule id, and attaches that unit's images. BuildFinalIssues splits
 * the report into blocks, reads labelled lines from each block and extracts a rule id. It then
 * scores the retrieved issues against the block text to pick related units, and copies their first
 * evidence images onto the final issue. The remaining helpers name and type screenshot files by
 * path and share no state, since every member is static.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

internal sealed partial class MechanicalDiagnosticService
{
    /// <summary>
    /// The label comes from the first substring test that matches, so order matters: the
    /// all_face_highlights test must stay ahead of the general functional_group_evidence test, or
    /// its label is never used. Up to three labels are appended in full-width parentheses, but the
    /// iso and fallback branches drop them. For example, "out/part_images/p1/front.png" gives
    /// shortName "p1/front".
    /// </summary>
    private static string BuildEvidenceImageName(string path, IReadOnlyDictionary<string, List<string>> imageLabels)
    {
        var fileName = Path.GetFileNameWithoutExtension(path);
        // For "a/b/c/x.png", direct is "c" and grandparent is "b"; a bare file name yields empty
        // folder parts, and shortName then falls back to the file name alone.
        var direct = Path.GetFileName(Path.GetDirectoryName(path) ?? "");
        var grandparent = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(path) ?? "") ?? "");
        var shortName = string.IsNullOrWhiteSpace(direct) ? fileName : $"{direct}/{fileName}";
        var labeled = imageLabels.TryGetValue(NormalizePathKey(path), out var labels) && labels.Count > 0
            ? $"（{string.Join("；", labels.Take(3))}）"
            : "";
        if (path.Contains("component_contexts", StringComparison.OrdinalIgnoreCase))
        {
            return $"组件上下文截图：{shortName}{labeled}";
        }

        if (path.Contains("component_highlights", StringComparison.OrdinalIgnoreCase))
        {
            return $"装配体高亮截图：{shortName}{labeled}";
        }

        // Backslashes are turned into slashes here only, because these two patterns contain a
        // separator; the other tests match the folder name with either separator.
        if (path.Replace('\\', '/').Contains("functional_group_evidence/", StringComparison.OrdinalIgnoreCase)
            && path.Replace('\\', '/').Contains("/all_face_highlights/", StringComparison.OrdinalIgnoreCase))
        {
            return $"功能组拆分后零件全脸高亮图：{grandparent}/{shortName}{labeled}";
        }

        if (path.Contains("functional_group_evidence", StringComparison.OrdinalIgnoreCase))
        {
            return $"功能组接触配合证据图：{grandparent}/{shortName}{labeled}";
        }

        if (path.Contains("part_images", StringComparison.OrdinalIgnoreCase))
        {
            return $"零件图截图：{shortName}{labeled}";
        }

        if (fileName.Contains("isometric", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("iso", StringComparison.OrdinalIgnoreCase))
        {
            return $"等轴测截图：{grandparent}/{shortName}";
        }

        return $"模型截图：{grandparent}/{shortName}";
    }

    /// <summary>
    /// The extension is lower-cased, so ".PNG" maps like ".png"; any other or missing extension
    /// gets the generic binary type.
    /// </summary>
    private static string ContentTypeForImage(string path)
        => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ => "application/octet-stream"
        };

    private static List<MechanicalRetrievedIssue> BuildRetrievedIssues(
        MechanicalKnowledgeRetrievalResult retrieval,
        IReadOnlyDictionary<string, List<MechanicalEvidenceImage>> evidenceImagesByUnit)
    {
        return retrieval.Units
            .SelectMany(unit => unit.Candidates.Select(candidate => new { Unit = unit, Candidate = candidate }))
            .Where(item => !string.IsNullOrWhiteSpace(FirstNonEmpty(item.Candidate.RuleId, item.Candidate.Code)))
            .GroupBy(item => $"{item.Unit.UnitKey}\u001F{FirstNonEmpty(item.Candidate.RuleId, item.Candidate.Code)}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(item => item.Candidate.Score).ThenBy(item => item.Unit.UnitKey, StringComparer.OrdinalIgnoreCase).First())
            .OrderByDescending(item => item.Candidate.Score)
            .ThenBy(item => FirstNonEmpty(item.Candidate.RuleId, item.Candidate.Code), StringComparer.OrdinalIgnoreCase)
            .Select(item => new MechanicalRetrievedIssue
            {
                UnitKey = item.Unit.UnitKey,
                ComponentId = item.Unit.ComponentId,
                InstanceName = item.Unit.InstanceName,
                LocalId = item.Unit.LocalId,
                RetrievalSentence = item.Unit.RetrievalSentence,
                AnchorType = item.Unit.AnchorType,
                AnchorId = item.Unit.AnchorId,
                PatternType = item.Unit.PatternType,
                RuleId = FirstNonEmpty(item.Candidate.RuleId, item.Candidate.Code),
                RuleTitle = item.Candidate.Title,
                PrimaryView = item.Candidate.PrimaryView,
                Score = item.Candidate.Score,
                ImageEvidenceNames = item.Unit.ImageEvidenceNames,
                EvidenceImages = evidenceImagesByUnit.TryGetValue(item.Unit.UnitKey, out var images) ? images : []
            })
            .ToList();
    }

    private static List<MechanicalFinalIssue> BuildFinalIssues(
        string finalReportMarkdown,
        IReadOnlyList<MechanicalRetrievedIssue> retrievedIssues)
    {
        var blocks = SplitFinalIssueBlocks(finalReportMarkdown);
        if (blocks.Count == 0)
        {
            return [];
        }

        // Keeps one retrieved issue per unit key (highest score, then lowest rule id), so each
        // unit is scored once per block however many rules it matched.
        var catalogUnits = retrievedIssues
            .Where(issue => !string.IsNullOrWhiteSpace(issue.UnitKey))
            .GroupBy(issue => issue.UnitKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(issue => issue.Score).ThenBy(issue => issue.RuleId, StringComparer.OrdinalIgnoreCase).First())
            .ToList();

        var result = new List<MechanicalFinalIssue>();
        foreach (var block in blocks)
        {
            var judgement = ReadFinalIssueLine(block, "判定");
            var issueType = ReadFinalIssueLine(block, "对应禁忌");
            var location = ReadFinalIssueLine(block, "问题部位");
            var reason = ReadFinalIssueLine(block, "为什么错");
            var suggestion = ReadFinalIssueLine(block, "建议");
            var ruleId = ExtractRuleId(issueType);
            if (string.IsNullOrWhiteSpace(ruleId))
            {
                continue;
            }

            var relatedUnits = SelectRelatedUnitsForFinalIssue(block, ruleId, catalogUnits);
            var evidence = BuildFinalIssueEvidenceImages(relatedUnits);
            // RuleTitle strips the rule id and surrounding spaces, hyphens and colons from the
            // issue-type line, e.g. "18.2.3 孔距过小" becomes "孔距过小".
            result.Add(new MechanicalFinalIssue
            {
                Judgement = judgement,
                RuleId = ruleId,
                RuleTitle = issueType.Replace(ruleId, "", StringComparison.OrdinalIgnoreCase).Trim([' ', '-', '：', ':']),
                Location = location,
                Reason = reason,
                Suggestion = suggestion,
                ReportBlockMarkdown = block.Trim(),
                RelatedUnitKeys = relatedUnits.Select(unit => unit.UnitKey).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                RelatedAnchorIds = relatedUnits.Select(unit => unit.AnchorId).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                EvidenceImages = evidence
            });
        }

        return result;
    }

    private static List<string> SplitFinalIssueBlocks(string report)
    {
        if (string.IsNullOrWhiteSpace(report))
        {
            return [];
        }

        // Line endings are normalized first so that the multiline ^ and $ anchors, which treat
        // only \n as a line break, see every line.
        var normalized = report.Replace("\r\n", "\n").Replace('\r', '\n');
        // A block starts at a line beginning "- 判定" with either colon form and runs lazily up to
        // the next such line or the end of text. Text before the first such line is ignored, and
        // blocks whose "对应禁忌" line carries no recognizable rule id are discarded.
        return Regex.Matches(normalized, @"(?ms)^\s*-\s*判定[：:].*?(?=^\s*-\s*判定[：:]|\z)")
            .Select(match => match.Value.Trim())
            .Where(block => !string.IsNullOrWhiteSpace(ExtractRuleId(ReadFinalIssueLine(block, "对应禁忌"))))
            .ToList();
    }

    private static string ReadFinalIssueLine(string block, string label)
    {
        // Only the first line with this label counts; its value is the rest of that line, trimmed.
        // A missing label yields an empty string rather than null.
        var match = Regex.Match(
            block,
            @"(?m)^\s*-\s*" + Regex.Escape(label) + @"[：:]\s*(.+?)\s*$");
        return match.Success ? match.Groups[1].Value.Trim() : "";
    }

    private static string ExtractRuleId(string text)
    {
        // Only ids under 18 to 24 are recognized, e.g. "对应禁忌：18.2.3 孔距过小" yields "18.2.3";
        // the first match wins, so a line citing two rules keeps only the first.
        var match = Regex.Match(text ?? "", @"(?:1[89]|2[0-4])\.\d+(?:\.\d+)*");
        return match.Success ? match.Value : "";
    }

    private static List<MechanicalRetrievedIssue> SelectRelatedUnitsForFinalIssue(
        string block,
        string ruleId,
        IReadOnlyList<MechanicalRetrievedIssue> units)
    {
        // A unit needs a score of at least 50. A rule-id match alone gives only 20, so it must
        // also share a token, an anchor range, a millimetre value or a geometry family. If nothing
        // passes, the fallback returns the single highest-scoring unit with the same rule id, or
        // an empty list.
        var scored = units
            .Select(unit => new { Unit = unit, Score = ScoreUnitForFinalIssue(block, ruleId, unit) })
            .Where(item => item.Score >= 50)
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Unit.AnchorId, StringComparer.OrdinalIgnoreCase)
            .Select(item => item.Unit)
            .ToList();
        if (scored.Count > 0)
        {
            return scored;
        }

        return units
            .Where(unit => unit.RuleId.Equals(ruleId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(unit => unit.Score)
            .Take(1)
            .ToList();
    }

    /// <summary>
    /// Example: block "孔组 hole_3 至 hole_7，直径 6mm" against a unit with the same rule, anchor
    /// "hole_5" and sentence "6 mm". That gives 20 for the rule, 180 for the range, 120 for the
    /// matching diameter and 55 for the hole family, which is 375 before any token hits.
    /// </summary>
    private static int ScoreUnitForFinalIssue(string block, string ruleId, MechanicalRetrievedIssue unit)
    {
        var normalizedBlock = NormalizeFinalIssueMatchText(block);
        var score = unit.RuleId.Equals(ruleId, StringComparison.OrdinalIgnoreCase) ? 20 : 0;
        foreach (var token in FinalIssueUnitTokens(unit))
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                continue;
            }

            var normalizedToken = NormalizeFinalIssueMatchText(token);
            // Tokens shorter than three characters after normalization are skipped, because short
            // ids would match almost any block by accident.
            if (normalizedToken.Length < 3)
            {
                continue;
            }

            if (normalizedBlock.Contains(normalizedToken, StringComparison.OrdinalIgnoreCase))
            {
                // A token equal to the anchor id weighs 180 and any other token 90; each matching
                // token adds on its own, so several hits stack.
                score += token.Equals(unit.AnchorId, StringComparison.OrdinalIgnoreCase) ? 180 : 90;
            }
        }

        if (!string.IsNullOrWhiteSpace(unit.AnchorId) && AnchorIdIsInFinalIssueRange(normalizedBlock, unit.AnchorId))
        {
            score += 180;
        }

        var blockDiameters = ExtractMillimeterValues(block);
        var unitDiameters = ExtractMillimeterValues(unit.RetrievalSentence);
        // If both texts state millimetre values, any pair within 0.001 adds 120, and no pair at
        // all costs 120. If either side has no values, the score is unchanged.
        if (blockDiameters.Count > 0 && unitDiameters.Any(unitValue => blockDiameters.Any(blockValue => Math.Abs(blockValue - unitValue) <= 0.001)))
        {
            score += 120;
        }
        else if (blockDiameters.Count > 0 && unitDiameters.Count > 0)
        {
            score -= 120;
        }

        score += SemanticFamilyScore(normalizedBlock, unit);
        return score;
    }

    /// <summary>
    /// Yields identity fields first and then every image evidence name; blank values are filtered
    /// by the caller, not here.
    /// </summary>
    private static IEnumerable<string> FinalIssueUnitTokens(MechanicalRetrievedIssue unit)
    {
        yield return unit.UnitKey;
        yield return unit.LocalId;
        yield return unit.AnchorId;
        yield return unit.AnchorType;
        yield return unit.PatternType;
        foreach (var image in unit.ImageEvidenceNames)
        {
            yield return image;
        }
    }

    private static bool AnchorIdIsInFinalIssueRange(string normalizedBlock, string anchorId)
    {
        var normalizedAnchor = NormalizeFinalIssueMatchText(anchorId);
        // The anchor must be a letter-and-underscore prefix, an underscore and digits after
        // lower-casing, e.g. "cyl_face_4" gives prefix "cyl_face" and number 4; any other shape
        // never matches a range.
        var match = Regex.Match(normalizedAnchor, @"^(?<prefix>[a-z_]+)_(?<number>\d+)$");
        if (!match.Success)
        {
            return false;
        }

        var prefix = Regex.Escape(match.Groups["prefix"].Value);
        var number = int.Parse(match.Groups["number"].Value, CultureInfo.InvariantCulture);
        // Accepts forms such as "hole_3至hole_7", "hole_3-7" or "hole_3 ~ 7". The second prefix is
        // optional, and reversed bounds are handled by the min/max test, so "hole_7 到 hole_3"
        // still covers hole_5.
        var rangeRegex = new Regex(
            prefix + @"_(?<start>\d+)\s*(?:至|到|~|-)\s*(?:" + prefix + @"_)?(?<end>\d+)",
            RegexOptions.CultureInvariant);
        foreach (Match rangeMatch in rangeRegex.Matches(normalizedBlock))
        {
            var start = int.Parse(rangeMatch.Groups["start"].Value, CultureInfo.InvariantCulture);
            var end = int.Parse(rangeMatch.Groups["end"].Value, CultureInfo.InvariantCulture);
            if (number >= Math.Min(start, end) && number <= Math.Max(start, end))
            {
                return true;
            }
        }

        return false;
    }

    private static int SemanticFamilyScore(string normalizedBlock, MechanicalRetrievedIssue unit)
    {
        // Each of the four families is checked independently and adds 55 when the block names it
        // and the unit text contains the matching term, so a unit can gain up to 220.
        var normalizedUnit = NormalizeFinalIssueMatchText($"{unit.AnchorId} {unit.AnchorType} {unit.PatternType} {unit.RetrievalSentence}");
        var score = 0;
        if ((normalizedBlock.Contains("孔组", StringComparison.OrdinalIgnoreCase) || normalizedBlock.Contains("hole", StringComparison.OrdinalIgnoreCase))
            && (normalizedUnit.Contains("孔", StringComparison.OrdinalIgnoreCase) || normalizedUnit.Contains("hole", StringComparison.OrdinalIgnoreCase)))
        {
            score += 55;
        }

        if ((normalizedBlock.Contains("平面候选", StringComparison.OrdinalIgnoreCase) || normalizedBlock.Contains("planar", StringComparison.OrdinalIgnoreCase))
            && (normalizedUnit.Contains("平面", StringComparison.OrdinalIgnoreCase) || normalizedUnit.Contains("planar", StringComparison.OrdinalIgnoreCase)))
        {
            score += 55;
        }

        if ((normalizedBlock.Contains("圆柱面组", StringComparison.OrdinalIgnoreCase) || normalizedBlock.Contains("cylindrical", StringComparison.OrdinalIgnoreCase))
            && (normalizedUnit.Contains("圆柱", StringComparison.OrdinalIgnoreCase) || normalizedUnit.Contains("cylindrical", StringComparison.OrdinalIgnoreCase)))
        {
            score += 55;
        }

        if ((normalizedBlock.Contains("复杂曲面", StringComparison.OrdinalIgnoreCase) || normalizedBlock.Contains("complex", StringComparison.OrdinalIgnoreCase))
            && (normalizedUnit.Contains("复杂", StringComparison.OrdinalIgnoreCase) || normalizedUnit.Contains("complex", StringComparison.OrdinalIgnoreCase)))
        {
            score += 55;
        }

        return score;
    }

    /// <summary>
    /// Strips three of the display prefixes that BuildEvidenceImageName produces, so an image
    /// evidence name reduces to its folder/file part and can match the same path quoted in the
    /// report.
    /// </summary>
    private static string NormalizeFinalIssueMatchText(string value)
        => (value ?? "")
            .Replace('\\', '/')
            .Replace("模型截图：", "", StringComparison.OrdinalIgnoreCase)
            .Replace("功能组拆分后零件全脸高亮图：", "", StringComparison.OrdinalIgnoreCase)
            .Replace("功能组接触配合证据图：", "", StringComparison.OrdinalIgnoreCase)
            .Trim()
            .ToLowerInvariant();

    private static List<double> ExtractMillimeterValues(string text)
    {
        // The lookbehind stops a match from starting in the middle of a number, so "12.5mm" yields
        // only 12.5. Values are parsed with the invariant culture, so "." is always the decimal
        // point, and duplicate values are removed.
        return Regex.Matches(text ?? "", @"(?<![\d.])(?<value>\d+(?:\.\d+)?)\s*(?:mm|毫米)")
            .Select(match => double.Parse(match.Groups["value"].Value, CultureInfo.InvariantCulture))
            .Distinct()
            .ToList();
    }

    private static List<MechanicalEvidenceImage> BuildFinalIssueEvidenceImages(IReadOnlyList<MechanicalRetrievedIssue> relatedUnits)
    {
        var images = new List<MechanicalEvidenceImage>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var unit in relatedUnits)
        {
            // Only each unit's first evidence image is used; images follow the order of
            // relatedUnits, which is score order when scoring found matches.
            var image = unit.EvidenceImages.FirstOrDefault();
            if (image is null)
            {
                continue;
            }

            var key = FirstNonEmpty(image.Url, image.FilePath, image.Name);
            // The dedup key pairs the unit key with the first non-empty of Url, FilePath and Name,
            // so one unit listed twice adds its image only once.
            if (!seen.Add($"{unit.UnitKey}\u001F{key}"))
            {
                continue;
            }

            images.Add(CloneEvidenceImageForFinalIssue(image, unit));
        }

        return images;
    }

    private static MechanicalEvidenceImage CloneEvidenceImageForFinalIssue(MechanicalEvidenceImage image, MechanicalRetrievedIssue unit)
    {
        // A new object is built rather than reusing the retrieved image, so stamping the source
        // unit, local id and anchor id here leaves the retrieved issue's image unchanged.
        return new MechanicalEvidenceImage
        {
            Name = image.Name,
            Url = image.Url,
            ImageKind = image.ImageKind,
            EvidenceFamily = image.EvidenceFamily,
            EvidencePurpose = image.EvidencePurpose,
            PositionVisibility = image.PositionVisibility,
            SourceUnitKey = unit.UnitKey,
            SourceLocalId = unit.LocalId,
            SourceAnchorId = unit.AnchorId,
            FilePath = image.FilePath,
            ContentType = image.ContentType,
            BindingRefs = image.BindingRefs
        };
    }
}
