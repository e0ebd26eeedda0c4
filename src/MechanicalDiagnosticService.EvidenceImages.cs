/*
 * Selects evidence images for retrieved diagnostic knowledge units and for single issues, and also
 * holds a file-name helper and a job-status helper. BuildEvidenceImagesByUnit first narrows the
 * images to the evidence family that fits each unit's diagnostic stage. It then tries a chain of
 * selectors in order: images the unit names explicitly, text-score ranking, component-id matching,
 * and finally the single top-ranked image. Matching runs on lowercased, slash-normalized keys
 * built from image names and paths, and component tokens such as "part_3" are found with one
 * shared regex. Scores add fixed weights for keyword and folder hits, and ties are broken by
 * EvidenceImagePriority and then by name.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

internal sealed partial class MechanicalDiagnosticService
{
    /// <summary>
    /// Returns a case-insensitive map from unit key to at most maxImages images. Each unit stops at
    /// the first stage that yields images. A unit with a blank UnitKey never gets an entry,
    /// although its selection still runs. A later unit with the same key overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, List<MechanicalEvidenceImage>> BuildEvidenceImagesByUnit(
        MechanicalKnowledgeRetrievalResult retrieval,
        IReadOnlyList<MechanicalEvidenceImage> images,
        int maxImages)
    {
        var result = new Dictionary<string, List<MechanicalEvidenceImage>>(StringComparer.OrdinalIgnoreCase);
        // A zero or negative maxImages, or an empty image list, gives an empty map rather than
        // per-unit empty lists.
        if (maxImages <= 0 || images.Count == 0)
        {
            return result;
        }

        foreach (var unit in retrieval.Units)
        {
            // Materialized because each fallback stage below enumerates it again.
            var unseenScopedImages = FilterImagesForDiagnosticStage(images, unit).ToList();
            if (unseenScopedImages.Count == 0)
            {
                continue;
            }

            // Explicit matches win outright, without any scoring.
            var explicitImages = SelectExplicitEvidenceImages(unit, unseenScopedImages, maxImages);
            if (explicitImages.Count > 0 && !string.IsNullOrWhiteSpace(unit.UnitKey))
            {
                result[unit.UnitKey] = explicitImages;
                continue;
            }

            var searchText = BuildUnitSearchText(unit);
            // Ranks by highest score first, then lower priority value, then name. The list is
            // built once and reused by the last fallback.
            var scored = unseenScopedImages
                .Select(image => new
                {
                    Image = image,
                    Score = ScoreImageForUnit(searchText, image),
                    Priority = EvidenceImagePriority(image.FilePath)
                })
                .OrderByDescending(item => item.Score)
                .ThenBy(item => item.Priority)
                .ThenBy(item => item.Image.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Only positively scored images count here. Duplicates are collapsed on
            // FirstNonEmpty(FilePath, Url), case-insensitively, before the cap is applied.
            var selected = scored
                .Where(item => item.Score > 0)
                .Select(item => item.Image)
                .DistinctBy(image => FirstNonEmpty(image.FilePath, image.Url), StringComparer.OrdinalIgnoreCase)
                .Take(maxImages)
                .ToList();

            if (selected.Count > 0 && !string.IsNullOrWhiteSpace(unit.UnitKey))
            {
                result[unit.UnitKey] = selected;
                continue;
            }

            // Component fallback: keeps images whose name or path mentions a component or part
            // token that appears anywhere in the unit's fields.
            var relatedComponentIds = ExtractRelatedComponentIds(unit);
            selected = unseenScopedImages
                .Where(image => ImageBelongsToAnyComponent(image, relatedComponentIds))
                .OrderBy(image => EvidenceImagePriority(image.FilePath))
                .ThenBy(image => image.Name, StringComparer.OrdinalIgnoreCase)
                .DistinctBy(image => FirstNonEmpty(image.FilePath, image.Url), StringComparer.OrdinalIgnoreCase)
                .Take(maxImages)
                .ToList();

            if (selected.Count > 0 && !string.IsNullOrWhiteSpace(unit.UnitKey))
            {
                result[unit.UnitKey] = selected;
                continue;
            }

            // Last resort takes the single best-ranked image even if its score is zero. Math.Min
            // holds this to one image, because maxImages is already known to be positive here.
            selected = scored
                .Select(item => item.Image)
                .DistinctBy(image => FirstNonEmpty(image.FilePath, image.Url), StringComparer.OrdinalIgnoreCase)
                .Take(Math.Min(maxImages, 1))
                .ToList();

            if (selected.Count > 0 && !string.IsNullOrWhiteSpace(unit.UnitKey))
            {
                result[unit.UnitKey] = selected;
            }
        }

        return result;
    }

    /// <summary>
    /// Units that are functional-group anchors, in the "functional_group_check" stage, or in the
    /// "assembly_knowledge" scope get assembly interface images. The "single_part_check" stage gets
    /// part feature images. Any other stage, including an unrecognised one, falls to all-face part
    /// images.
    /// </summary>
    private static IEnumerable<MechanicalEvidenceImage> FilterImagesForDiagnosticStage(IReadOnlyList<MechanicalEvidenceImage> images, MechanicalRetrievedUnit unit)
    {
        if (IsFunctionalGroupKnowledgeUnit(unit.AnchorType) || unit.DiagnosticStage.Equals("functional_group_check", StringComparison.OrdinalIgnoreCase) || unit.KnowledgeScope.Equals("assembly_knowledge", StringComparison.OrdinalIgnoreCase))
        {
            return images.Where(IsFunctionalGroupEvidenceImage);
        }

        if (unit.DiagnosticStage.Equals("single_part_check", StringComparison.OrdinalIgnoreCase))
        {
            return images.Where(IsSinglePartEvidenceImage);
        }

        return images.Where(IsGroupInternalPartEvidenceImage);
    }

    private static bool IsFunctionalGroupEvidenceImage(MechanicalEvidenceImage image)
    {
        // Only an image with a blank EvidenceFamily falls back to a family inferred from its file
        // path. An explicit but different family is never overridden.
        return image.EvidenceFamily.Equals("assembly_physical_interface", StringComparison.OrdinalIgnoreCase)
               || (string.IsNullOrWhiteSpace(image.EvidenceFamily)
                   && InferLegacyEvidenceFamily(image.FilePath).Equals("assembly_physical_interface", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsGroupInternalPartEvidenceImage(MechanicalEvidenceImage image)
    {
        return image.EvidenceFamily.Equals("part_all_face_surface", StringComparison.OrdinalIgnoreCase)
               || (string.IsNullOrWhiteSpace(image.EvidenceFamily)
                   && InferLegacyEvidenceFamily(image.FilePath).Equals("part_all_face_surface", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsSinglePartEvidenceImage(MechanicalEvidenceImage image)
    {
        // Also accepts the "part_feature_highlight_view" image kind, whatever family the image
        // carries.
        return image.EvidenceFamily.Equals("part_feature_surface", StringComparison.OrdinalIgnoreCase)
               || image.ImageKind.Equals("part_feature_highlight_view", StringComparison.OrdinalIgnoreCase)
               || (string.IsNullOrWhiteSpace(image.EvidenceFamily)
                   && InferLegacyEvidenceFamily(image.FilePath).Equals("part_feature_surface", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Concatenated and lowercased once so that scoring can use plain substring checks. The fact
    /// bundle's raw JSON is included, so any value inside it can trigger keyword hits.
    /// </summary>
    private static string BuildUnitSearchText(MechanicalRetrievedUnit unit)
    {
        return $"{unit.UnitKey} {unit.ComponentId} {unit.InstanceName} {unit.LocalId} {unit.RetrievalSentence} {unit.AnchorType} {unit.AnchorId} {unit.PrimaryView} {unit.PatternType} {string.Join(" ", unit.ImageEvidenceNames)} {RawJson(unit.FactBundle)}".ToLowerInvariant();
    }

    /// <summary>
    /// Returns an empty list when the unit names no images. Otherwise it returns images sharing any
    /// key with the unit's names, ordered by priority, then name, deduplicated and capped.
    /// </summary>
    private static List<MechanicalEvidenceImage> SelectExplicitEvidenceImages(MechanicalRetrievedUnit unit, IReadOnlyList<MechanicalEvidenceImage> images, int maxImages)
    {
        var explicitKeys = BuildExplicitImageEvidenceKeys(unit);
        if (explicitKeys.Count == 0)
        {
            return new List<MechanicalEvidenceImage>();
        }

        return images
            .Where(image => ImageEvidenceKeys(image).Any(explicitKeys.Contains))
            .OrderBy(image => EvidenceImagePriority(image.FilePath))
            .ThenBy(image => image.Name, StringComparer.OrdinalIgnoreCase)
            .DistinctBy(image => FirstNonEmpty(image.FilePath, image.Url), StringComparer.OrdinalIgnoreCase)
            .Take(maxImages)
            .ToList();
    }

    private static HashSet<string> BuildExplicitImageEvidenceKeys(MechanicalRetrievedUnit unit)
    {
        // Names come from both the unit property and the fact bundle's "image_evidence_names"
        // array. Keys shorter than three characters are dropped so that short fragments cannot
        // match by accident.
        var values = unit.ImageEvidenceNames
            .Concat(ReadStringArray(unit.FactBundle, "image_evidence_names"))
            .SelectMany(ImageEvidenceNameKeys)
            .Where(value => value.Length >= 3)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return values;
    }

    /// <summary>
    /// Yields several spellings of one name, so that a reference written as a caption, full path,
    /// bare file name or folder-relative path can meet the same image. For example,
    /// "C:\out\part_images\part_2.png" yields "c:/out/part_images/part_2.png", the same without
    /// ".png", "part_2", "part_images/part_2.png" and "part_images/part_2".
    /// </summary>
    private static IEnumerable<string> ImageEvidenceNameKeys(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        var normalized = value.Replace('\\', '/').Trim().ToLowerInvariant();
        // Strips the known caption prefixes, each ending in a full-width colon, so only the path
        // or file part is left to compare.
        normalized = normalized
            .Replace("模型截图：", "", StringComparison.OrdinalIgnoreCase)
            .Replace("功能组拆分后零件全脸高亮图：", "", StringComparison.OrdinalIgnoreCase)
            .Replace("功能组接触配合证据图：", "", StringComparison.OrdinalIgnoreCase)
            .Replace("组件上下文截图：", "", StringComparison.OrdinalIgnoreCase)
            .Replace("装配体高亮截图：", "", StringComparison.OrdinalIgnoreCase)
            .Replace("零件图截图：", "", StringComparison.OrdinalIgnoreCase)
            .Replace("等轴测截图：", "", StringComparison.OrdinalIgnoreCase);
        yield return normalized;
        yield return Path.ChangeExtension(normalized, null) ?? normalized;
        yield return Path.GetFileNameWithoutExtension(normalized);

        // Every marker found adds its own relative keys, so a path holding two marker folders
        // yields keys for both.
        foreach (var marker in new[] { "functional_group_evidence/", "all_face_highlights/", "feature_highlights/", "physical_interfaces/", "component_contexts/", "component_highlights/", "part_images/", "model_images/" })
        {
            var index = normalized.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                var relative = normalized[index..];
                yield return relative;
                yield return Path.ChangeExtension(relative, null) ?? relative;
            }
        }
    }

    /// <summary>
    /// Gathers tokens from every identifying field and from the fact bundle JSON into one
    /// case-insensitive set.
    /// </summary>
    private static HashSet<string> ExtractRelatedComponentIds(MechanicalRetrievedUnit unit)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddComponentIdsFromText(unit.ComponentId, ids);
        AddComponentIdsFromText(unit.UnitKey, ids);
        AddComponentIdsFromText(unit.LocalId, ids);
        AddComponentIdsFromText(unit.AnchorId, ids);
        AddComponentIdsFromText(unit.RetrievalSentence, ids);
        AddComponentIdsFromText(unit.DedupKey, ids);
        AddComponentIdsFromText(RawJson(unit.FactBundle), ids);
        return ids;
    }

    private static bool ImageBelongsToAnyComponent(MechanicalEvidenceImage image, IReadOnlySet<string> componentIds)
    {
        // With no ids nothing can match, so the component fallback stage yields nothing.
        if (componentIds.Count == 0)
        {
            return false;
        }

        var text = $"{image.Name} {image.FilePath}".Replace('\\', '/').ToLowerInvariant();
        return componentIds.Any(id => ContainsComponentToken(text, id.ToLowerInvariant()));
    }

    private static void AddComponentIdsFromText(string? text, HashSet<string> ids)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        foreach (Match match in ComponentTokenRegex().Matches(text))
        {
            // Collapses dashes and whitespace to one underscore, so "Part - 3" and "part-3" both
            // become "part_3", while "part3" stays as it is.
            ids.Add(Regex.Replace(match.Value.ToLowerInvariant(), @"[-\s]+", "_"));
        }
    }

    /// <summary>
    /// Picks one image for an issue: the top-ranked image if its score is positive, otherwise a
    /// fallback. Take(1) runs before the score filter, so only the top item is ever tested.
    /// </summary>
    private static List<MechanicalEvidenceImage> SelectIssueEvidenceImages(MechanicalRetrievedUnit unit, IReadOnlyList<MechanicalEvidenceImage> images)
    {
        if (images.Count == 0)
        {
            return new List<MechanicalEvidenceImage>();
        }

        var searchText = BuildUnitSearchText(unit);
        var selected = images
            .Select(image => new
            {
                Image = image,
                Score = ScoreImageForUnit(searchText, image),
                Priority = EvidenceImagePriority(image.FilePath)
            })
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Priority)
            .ThenBy(item => item.Image.Name, StringComparer.OrdinalIgnoreCase)
            .Take(1)
            .Where(item => item.Score > 0)
            .Select(item => item.Image)
            .ToList();

        if (selected.Count > 0)
        {
            return selected;
        }

        // The fallback prefers images in the component folders over global model images, then
        // orders by priority, then by name.
        var fallback = images
            .OrderBy(image => IsGlobalModelImage(image) ? 1 : 0)
            .ThenBy(image => EvidenceImagePriority(image.FilePath))
            .ThenBy(image => image.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        return fallback == null ? new List<MechanicalEvidenceImage>() : new List<MechanicalEvidenceImage> { fallback };
    }

    /// <summary>
    /// Anything outside the four component-related folder names counts as global, including an
    /// image with no path at all.
    /// </summary>
    private static bool IsGlobalModelImage(MechanicalEvidenceImage image)
    {
        var name = $"{image.Name} {image.FilePath}".ToLowerInvariant();
        return !name.Contains("physical_interfaces")
               && !name.Contains("component_contexts")
               && !name.Contains("component_highlights")
               && !name.Contains("part_images");
    }

    /// <summary>
    /// Adds a +80 bonus when any image key occurs in the issue text, +30 for each component token
    /// in the text that also appears in the image name or path, and small folder bonuses. For an
    /// image at ".../part_images/part_2.png" and issue text containing "part_2", that gives 80 + 30
    /// + 3 = 113, plus whatever ScoreImageForIssue adds.
    /// </summary>
    private static int ScoreImageForUnit(string issueText, MechanicalEvidenceImage image)
    {
        var combined = $"{image.Name} {image.FilePath}".ToLowerInvariant();
        var score = ScoreImageForIssue(issueText, image);
        if (ImageEvidenceKeys(image).Any(key => issueText.Contains(key, StringComparison.OrdinalIgnoreCase)))
        {
            score += 80;
        }

        // The bonus is counted per regex match, so a token that repeats in the text adds 30 each
        // time.
        foreach (Match match in ComponentTokenRegex().Matches(issueText))
        {
            // Tries both the space-joined form and the form with dashes turned to underscores.
            var token = Regex.Replace(match.Value.ToLowerInvariant(), @"\s+", "_");
            var compact = token.Replace("-", "_");
            if (ContainsComponentToken(combined, token) || ContainsComponentToken(combined, compact))
            {
                score += 30;
            }
        }

        // These are plain substring tests, so "internal" also fires inside longer words that
        // contain it.
        if (issueText.Contains("internal") || issueText.Contains("内部"))
        {
            if (combined.Contains("component_contexts", StringComparison.OrdinalIgnoreCase))
            {
                score += 12;
            }
        }

        if (issueText.Contains("external") || issueText.Contains("外部"))
        {
            if (combined.Contains("component_highlights", StringComparison.OrdinalIgnoreCase))
            {
                score += 10;
            }
        }

        // These folder bonuses apply whatever the issue text says, so at equal keyword scores
        // folder images outrank plain model images.
        if (combined.Contains("component_highlights", StringComparison.OrdinalIgnoreCase))
        {
            score += 4;
        }

        if (combined.Contains("component_contexts", StringComparison.OrdinalIgnoreCase))
        {
            score += 3;
        }

        if (combined.Contains("part_images", StringComparison.OrdinalIgnoreCase))
        {
            score += 3;
        }

        return score;
    }

    /// <summary>
    /// Keys are the full name, the name with each known caption prefix removed (one prefix at a
    /// time), the file name without extension, the parent folder name and the folder-relative key.
    /// Each key is normalized, and keys shorter than three characters are dropped, which removes
    /// the values from an empty path.
    /// </summary>
    private static IEnumerable<string> ImageEvidenceKeys(MechanicalEvidenceImage image)
    {
        var values = new[]
        {
            image.Name,
            image.Name.Replace("组件上下文截图：", "", StringComparison.OrdinalIgnoreCase),
            image.Name.Replace("装配体高亮截图：", "", StringComparison.OrdinalIgnoreCase),
            image.Name.Replace("零件图截图：", "", StringComparison.OrdinalIgnoreCase),
            image.Name.Replace("等轴测截图：", "", StringComparison.OrdinalIgnoreCase),
            image.Name.Replace("模型截图：", "", StringComparison.OrdinalIgnoreCase),
            image.Name.Replace("功能组拆分后零件全脸高亮图：", "", StringComparison.OrdinalIgnoreCase),
            image.Name.Replace("功能组接触配合证据图：", "", StringComparison.OrdinalIgnoreCase),
            Path.GetFileNameWithoutExtension(image.FilePath),
            Path.GetFileName(Path.GetDirectoryName(image.FilePath) ?? ""),
            BuildRelativeImageKey(image.FilePath)
        };

        return values
            .Select(value => value.Replace('\\', '/').Trim().ToLowerInvariant())
            .Where(value => value.Length >= 3)
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the first marker in list order, not the first one in the path. For example,
    /// "x/functional_group_evidence/part_images/a.png" gives
    /// "functional_group_evidence/part_images/a". Returns "" when no marker matches.
    /// </summary>
    private static string BuildRelativeImageKey(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "";
        }

        var normalized = path.Replace('\\', '/');
        foreach (var marker in new[] { "functional_group_evidence/", "all_face_highlights/", "feature_highlights/", "physical_interfaces/", "component_contexts/", "component_highlights/", "part_images/", "model_images/" })
        {
            var index = normalized.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                return Path.ChangeExtension(normalized[index..], null) ?? normalized[index..];
            }
        }

        return "";
    }

    /// <summary>
    /// Matches "component" or "part", then optional underscores, dashes or spaces, then digits, as
    /// a whole word. "subpart_3" does not match, because there is no word boundary before "part".
    /// </summary>
    [GeneratedRegex(@"\bcomponent[_\-\s]*\d+\b|\bpart[_\-\s]*\d+\b", RegexOptions.IgnoreCase)]
    private static partial Regex ComponentTokenRegex();

    /// <summary>
    /// Whether the text holds the token with no digit right after it, so "part_1" is not found in
    /// "part_12".
    /// </summary>
    private static bool ContainsComponentToken(string text, string token) =>
        Regex.IsMatch(text, Regex.Escape(token) + @"(?!\d)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Scores from the image name only, with the issue text just gating each bonus. A name
    /// containing "section" gets 6 without any condition and can gain up to 6 more.
    /// </summary>
    private static int ScoreImageForIssue(string issueText, MechanicalEvidenceImage image)
    {
        var name = image.Name.ToLowerInvariant();
        var score = 0;

        if (name.Contains("section"))
        {
            score += 6;
        }

        if (issueText.Contains("hole") && name.Contains("hole"))
        {
            score += 5;
        }

        if ((issueText.Contains("axis") || issueText.Contains("cylinder") || issueText.Contains("cylindrical")) && name.Contains("axis"))
        {
            score += 4;
        }

        if ((issueText.Contains("machined") || issueText.Contains("unmachined") || issueText.Contains("surface") || issueText.Contains("加工")) && name.Contains("section"))
        {
            score += 3;
        }

        if ((issueText.Contains("boss") || issueText.Contains("register") || issueText.Contains("flange") || issueText.Contains("凸台")) && name.Contains("section"))
        {
            score += 3;
        }

        if (name.Contains("isometric") || name.Contains("等轴"))
        {
            score += 1;
        }

        return score;
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with '_', and returns "model"
    /// when the result is empty or whitespace.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        var sanitized = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "model" : sanitized;
    }

    /// <summary>
    /// A null job does nothing. A blank status or phase leaves that field unchanged, but any
    /// non-null message is applied, so "" clears it. UpdatedAt is set to local time on every call
    /// that has a job, even when nothing else changed.
    /// </summary>
    private static void UpdateJob(MechanicalDiagnosisJobStatus? job, string? status = null, string? phase = null, string? message = null)
    {
        if (job == null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(status))
        {
            job.Status = status!;
        }

        if (!string.IsNullOrWhiteSpace(phase))
        {
            job.Phase = phase!;
        }

        if (message != null)
        {
            job.Message = message;
        }

        job.UpdatedAt = DateTimeOffset.Now;
    }
}
