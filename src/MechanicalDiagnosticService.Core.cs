/*
 * Scores how well a local unit matches design-rule entries, and supplies the tokenizers those
 * scores depend on. ScoreRuleCandidate folds a rule's index entry and optional detail JSON into
 * one scoring text, then adds capped bonuses for token overlap, view agreement, pattern type and
 * fact, relation, function, attribute, measurement and required-fact matches, recording each bonus
 * in a breakdown dictionary. ScoreWeakStructure and ScoreSemanticIntentAlignment compare the unit
 * with a prepared search document, giving a smaller capped score and a keyword-driven bonus or
 * penalty. Both tokenizers split text the same way. Tokenize builds a deduplicated set of whole
 * segments plus CJK 2–4 character n-grams, while TokenizeForBm25 keeps duplicates, emits only
 * n-grams for CJK runs and drops stop tokens.
 */
#pragma warning disable IDE0009, IDE0130, IDE0210, IDE0290, CA1725, CA1860, CA1861

using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

internal sealed partial class MechanicalDiagnosticService
{
    /// <summary>
    /// A lighter counterpart to ScoreRuleCandidate that scores against a prepared search document.
    /// Each bonus is capped on its own and the total is capped at 30. The parts can reach 39
    /// (6+4+4+8+6+4+4+3), so the breakdown may sum above the returned score.
    /// </summary>
    private static int ScoreWeakStructure(
        MechanicalRuleSearchDocument doc,
        MechanicalLocalUnit unit,
        Dictionary<string, int> breakdown)
    {
        var score = 0;

        if (!string.IsNullOrWhiteSpace(unit.PrimaryView) &&
            string.Equals(unit.PrimaryView, doc.PrimaryView, StringComparison.OrdinalIgnoreCase))
        {
            score += 6;
            breakdown["primary_view_weak_match"] = 6;
        }

        // Unlike ScoreRuleCandidate, the unit's primary view is not checked against the document's
        // secondary views here. Only the unit's secondary views are compared, against both
        // document view fields.
        if (unit.SecondaryViews.Any(view =>
            string.Equals(view, doc.PrimaryView, StringComparison.OrdinalIgnoreCase) ||
            doc.SecondaryViews.Contains(view, StringComparer.OrdinalIgnoreCase)))
        {
            score += 4;
            breakdown["secondary_view_weak_match"] = 4;
        }

        var text = doc.RetrievalText;
        // The two pattern checks exclude each other: a pattern type found verbatim earns 4, and
        // only otherwise can PatternMatchesRule award 2.
        if (!string.IsNullOrWhiteSpace(unit.PatternType) &&
            text.Contains(unit.PatternType, StringComparison.OrdinalIgnoreCase))
        {
            score += 4;
            breakdown["pattern_type_weak_match"] = 4;
        }
        else if (!string.IsNullOrWhiteSpace(unit.PatternType) &&
                 PatternMatchesRule(unit.PatternType, text))
        {
            score += 2;
            breakdown["pattern_type_weak_compatible"] = 2;
        }

        // Each matching role is worth 2, so four matches reach the cap of 8. Fact tags hit their
        // cap at three matches and functions at two.
        var semanticBonus = Math.Min(8, CountSemanticMatches(unit.RetrievalSemanticRoles, text, doc.RequiredModelFacts) * 2);
        if (semanticBonus > 0)
        {
            score += semanticBonus;
            breakdown["semantic_role_weak_match"] = semanticBonus;
        }

        var factBonus = Math.Min(6, CountSemanticMatches(unit.RetrievalFactTags, text, doc.RequiredModelFacts) * 2);
        if (factBonus > 0)
        {
            score += factBonus;
            breakdown["fact_tag_weak_match"] = factBonus;
        }

        var functionBonus = Math.Min(4, CountSemanticMatches(unit.InferredFunctions, text, doc.RequiredModelFacts) * 2);
        if (functionBonus > 0)
        {
            score += functionBonus;
            breakdown["function_weak_match"] = functionBonus;
        }

        // Attribute and measurement overlaps earn one point per shared token, without the doubling
        // used for the semantic lists above.
        var attributeBonus = Math.Min(4, CountTokenOverlap(unit.InferredAttributesText, text));
        if (attributeBonus > 0)
        {
            score += attributeBonus;
            breakdown["attribute_weak_match"] = attributeBonus;
        }

        var measurementBonus = Math.Min(3, CountTokenOverlap(unit.NormalizedMeasurementsText, text));
        if (measurementBonus > 0)
        {
            score += measurementBonus;
            breakdown["measurement_weak_match"] = measurementBonus;
        }

        return Math.Min(30, score);
    }

    /// <summary>
    /// Checks broad intent keywords on both sides. Agreement on holes, planar contact or
    /// cylindrical fits adds 4 each, and each rule topic the unit does not mention subtracts
    /// between 6 and 14.
    /// </summary>
    private static int ScoreSemanticIntentAlignment(
        MechanicalRuleSearchDocument doc,
        MechanicalLocalUnit unit,
        Dictionary<string, int> breakdown)
    {
        var unitText = BuildUnitIntentText(unit);
        var ruleText = doc.RetrievalText;
        var bonus = 0;

        // Every flag is a case-insensitive substring test on the joined text, so a one-character
        // needle matches wherever that character occurs. The English needle contact feeds both the
        // face and the assembly flags.
        var unitMateFace = ContainsAny(unitText, "平面接触", "共面", "接触面积", "planar", "contact", "mating_interface", "face_contact");
        var unitMateCylinder = ContainsAny(unitText, "同轴", "圆柱配合", "配合接口", "止口", "coaxial", "cylindrical_fit", "centering");
        var unitHole = ContainsAny(unitText, "孔", "圆柱孔", "通孔", "螺纹孔", "hole", "drill", "fastener_hole", "hole_group");
        var unitAssemblyFit = ContainsAny(unitText, "装配", "配合", "接触", "assembly", "mating", "contact", "cross_part");
        var unitCrossPart = ContainsAny(unitText, "跨零件", "多个零件", "组合加工", "共同加工", "装配后加工", "cross_part", "requires_match_machining");
        var unitSquareFlange = ContainsAny(unitText, "凸缘", "法兰", "方形", "非圆", "flange", "square", "non_axisymmetric");
        var unitCasting = ContainsAny(unitText, "铸造", "铸件", "毛坯", "余量", "casting", "cast");
        var unitComplexComponent = ContainsAny(unitText, "复杂", "分体", "组合件", "偏心", "薄壁", "套筒", "complex", "separable", "split", "thin_wall", "eccentric");
        var unitSplitHousing = ContainsAny(unitText, "分箱", "箱体", "刮研", "大面积平面", "split_joint", "housing", "large_planar_face", "flatness");

        var ruleHole = ContainsAny(ruleText, "孔", "钻孔", "螺纹孔", "通孔", "hole", "drill", "tap_drill", "threaded_hole", "hole_axis");
        var ruleFace = ContainsAny(ruleText, "平面", "加工面", "不加工面", "接触面", "face_area", "flatness", "planar", "split_joint_face");
        var ruleCylinder = ContainsAny(ruleText, "同轴", "止口", "对中", "外圆", "圆柱", "register_fit", "centering", "cylindrical");
        var ruleCrossPart = ContainsAny(ruleText, "多个零件", "组合加工", "cross_part", "multi_part_assembly", "requires_match_machining");
        var ruleSquareFlange = ContainsAny(ruleText, "方形凸缘", "凸缘", "法兰", "non_axisymmetric_boundary", "flange_profile");
        var ruleCasting = ContainsAny(ruleText, "铸造", "铸件", "铸造误差", "cast_housing", "casting_position_tolerance");
        var ruleComplexComponent = ContainsAny(ruleText, "复杂的零件改为组合件", "复杂零件改为组合件", "separable_subfeature", "split_interface_candidate", "thin_wall_tubular_feature", "eccentric_or_small_axis_features");
        var ruleSplitHousing = ContainsAny(ruleText, "分箱面", "刮研", "split_joint_face", "large_planar_face");

        if (unitHole && ruleHole) bonus += 4;
        if (unitMateFace && ruleFace) bonus += 4;
        if (unitMateCylinder && ruleCylinder) bonus += 4;

        // When the rule is about holes, a unit with planar contact but no hole loses more (-14)
        // than a unit with neither (-8).
        if (!unitHole && ruleHole) bonus -= unitMateFace ? 14 : 8;
        if (unitHole && ruleFace && !unitMateFace) bonus -= 6;
        if (unitMateFace && ruleCylinder && !unitMateCylinder) bonus -= 8;
        if (unitMateCylinder && ruleFace && !unitMateFace) bonus -= 6;
        // A cross-part rule costs less (-8 instead of -12) when the unit at least mentions
        // assembly, mating or contact.
        if (ruleCrossPart && !unitCrossPart) bonus -= unitAssemblyFit ? 8 : 12;
        if (ruleSquareFlange && !unitSquareFlange) bonus -= 12;
        if (ruleCasting && !unitCasting) bonus -= 14;
        if (ruleComplexComponent && !unitComplexComponent) bonus -= 10;
        if (ruleSplitHousing && !unitSplitHousing) bonus -= 8;

        // The breakdown stores the unclamped value. A face-contact unit without holes, checked
        // against a rule about holes and casting with no other flag set, scores -14 - 14 = -28.
        // The breakdown shows -28, but the method returns -18. Three +4 agreements show 12 and
        // return 8.
        if (bonus > 0) breakdown["semantic_intent_bonus"] = bonus;
        else if (bonus < 0) breakdown["semantic_intent_penalty"] = bonus;

        return Math.Clamp(bonus, -18, 8);
    }

    /// <summary>
    /// Joins the unit's non-blank descriptive fields, with list fields space-joined, into one
    /// string, then normalises it with CleanKnowledgeText before the keyword checks run.
    /// </summary>
    private static string BuildUnitIntentText(MechanicalLocalUnit unit)
    {
        return CleanKnowledgeText(string.Join(" ",
        new[]
        {
            unit.RetrievalSentence,
            unit.PrimaryView,
            unit.PatternType,
            string.Join(" ", unit.RetrievalSemanticRoles),
            string.Join(" ", unit.InferredFunctions),
            string.Join(" ", unit.RetrievalFactTags),
            string.Join(" ", unit.RetrievalRelations),
            string.Join(" ", unit.InspectionCardRefs),
            unit.InferredAttributesText,
            unit.NormalizedMeasurementsText
        }
        .Where(value => !string.IsNullOrWhiteSpace(value))));
    }

    private static bool ContainsAny(string text, params string[] needles)
    {
        // Null or whitespace text returns false before any needle is tested.
        if (string.IsNullOrWhiteSpace(text)) return false;
        return needles.Any(needle => text.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Produces a term list for BM25. Duplicates are kept, so a repeated term raises term
    /// frequency, and stop tokens are filtered out at the end. Underscores and hyphens become
    /// separators, so hole_axis-x2 yields hole, axis and x2.
    /// </summary>
    private static List<string> TokenizeForBm25(string text)
    {
        var terms = new List<string>();
        var current = new StringBuilder();
        var normalized = text.Replace('_', ' ').Replace('-', ' ');

        foreach (var ch in normalized)
        {
            // Letters, digits and CJK characters extend the current segment, and any other
            // character closes it.
            if (char.IsLetterOrDigit(ch) || IsCjk(ch))
            {
                current.Append(char.ToLowerInvariant(ch));
            }
            else
            {
                AddBm25SegmentTerms(terms, current.ToString());
                current.Clear();
            }
        }

        // Flushes the last segment, which has no trailing separator to close it.
        AddBm25SegmentTerms(terms, current.ToString());
        return terms.Where(term => !IsRetrievalStopToken(term)).ToList();
    }

    private static void AddBm25SegmentTerms(List<string> terms, string segment)
    {
        if (string.IsNullOrWhiteSpace(segment)) return;
        segment = segment.Trim().ToLowerInvariant();
        // Non-CJK segments shorter than 2 characters are dropped. A segment containing any CJK
        // character, even mixed with Latin, becomes only overlapping n-grams. A 3-character run
        // ABC gives AB, BC and ABC, and a 1-character run gives nothing.
        if (!segment.Any(IsCjk))
        {
            if (segment.Length >= 2) terms.Add(segment);
            return;
        }

        for (var size = 2; size <= 4; size++)
        {
            if (segment.Length < size) continue;
            for (var i = 0; i <= segment.Length - size; i++)
            {
                terms.Add(segment.Substring(i, size));
            }
        }
    }

    /// <summary>
    /// Blank tokens and a fixed list of English and Chinese filler words count as stop tokens. Only
    /// the BM25 tokenizer applies this filter; Tokenize keeps these words. Because CJK runs become
    /// n-grams, a 2-character stop word removes just that n-gram, not the longer n-grams that
    /// contain it.
    /// </summary>
    private static bool IsRetrievalStopToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return true;
        var value = token.Trim().ToLowerInvariant();
        return value switch
        {
            "the" or "and" or "or" or "for" or "with" or
            "part" or "type" or "role" or
            "face" or "candidate" or
            "shape" or "local" or
            "组件" or "零件" or "关系" or
            "存在" or "一个" or "之间" or
            "毫米" => true,
            _ => false
        };
    }

    /// <summary>
    /// Scores one rule index entry against a unit. queryTokens is the unit's token set, and
    /// ruleDetail may be an Undefined element when there is no detail. Unlike ScoreWeakStructure
    /// the total is not capped, and the bonuses sum to at most 83.
    /// </summary>
    private static MechanicalRuleCandidate ScoreRuleCandidate(JsonElement item, HashSet<string> queryTokens, MechanicalLocalUnit unit, JsonElement ruleDetail)
    {
        var ruleId = ReadString(item, "rule_id");
        var primaryView = ReadString(item, "primary_view");
        var secondaryViews = ReadStringArray(item, "secondary_views");
        var retrieval = item.TryGetProperty("retrieval_unit", out var retrievalValue)
            ? retrievalValue
            : default;
        var rawRequiredFacts = ReadRuleRequiredModelFacts(ruleDetail);

        var ruleText = BuildRuleScoringText(item, ruleDetail, primaryView, secondaryViews, retrieval, rawRequiredFacts);
        var ruleTokens = Tokenize(ruleText);
        // Counts query tokens that also occur among the rule tokens, capped at 10.
        var textOverlap = Math.Min(10, queryTokens.Count == 0 ? 0 : queryTokens.Count(ruleTokens.Contains));
        var breakdown = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["text_overlap"] = textOverlap
        };
        var score = textOverlap;
        // The primary view matches when the unit's primary view equals the rule's primary view or
        // appears among its secondary views. The secondary flag checks the unit's secondary views
        // against both.
        var primaryViewMatched = !string.IsNullOrWhiteSpace(unit.PrimaryView) &&
                                 (string.Equals(unit.PrimaryView, primaryView, StringComparison.OrdinalIgnoreCase)
                                  || secondaryViews.Contains(unit.PrimaryView, StringComparer.OrdinalIgnoreCase));
        var secondaryViewMatched = unit.SecondaryViews.Any(view =>
            string.Equals(view, primaryView, StringComparison.OrdinalIgnoreCase) ||
            secondaryViews.Contains(view, StringComparer.OrdinalIgnoreCase));

        if (primaryViewMatched)
        {
            score += 8;
            breakdown["primary_view_match"] = 8;
        }

        if (secondaryViewMatched)
        {
            score += 4;
            breakdown["secondary_view_match"] = 4;
        }

        // Both pattern checks can fire together: a pattern type found verbatim that
        // PatternMatchesRule also accepts earns 5 + 3 = 8.
        if (!string.IsNullOrWhiteSpace(unit.PatternType) &&
            ruleText.Contains(unit.PatternType, StringComparison.OrdinalIgnoreCase))
        {
            score += 5;
            breakdown["pattern_type_match"] = 5;
        }

        if (!string.IsNullOrWhiteSpace(unit.PatternType) &&
            PatternMatchesRule(unit.PatternType, ruleText))
        {
            score += 3;
            breakdown["pattern_type_compatible"] = 3;
        }

        // Fact tags and relation tags are the canonical semantic signals.
        var factBonus = Math.Min(12, CountSemanticMatches(unit.RetrievalFactTags, ruleText, rawRequiredFacts) * 3);
        if (factBonus > 0)
        {
            score += factBonus;
            breakdown["fact_tag_match"] = factBonus;
        }

        // Each matching relation earns 3 points, and three matches reach the cap of 9.
        var relationBonus = Math.Min(9, CountSemanticMatches(unit.RetrievalRelations, ruleText, rawRequiredFacts) * 3);
        if (relationBonus > 0)
        {
            score += relationBonus;
            breakdown["relation_match"] = relationBonus;
        }

        var functionBonus = Math.Min(6, CountSemanticMatches(unit.InferredFunctions, ruleText, rawRequiredFacts) * 2);
        if (functionBonus > 0)
        {
            score += functionBonus;
            breakdown["inferred_function_match"] = functionBonus;
        }

        // Token overlaps are doubled here, with caps of 8 and 6, where the weak score gives one
        // point each. For example, 3 shared attribute tokens give 6.
        var attributeBonus = Math.Min(8, CountTokenOverlap(unit.InferredAttributesText, ruleText) * 2);
        if (attributeBonus > 0)
        {
            score += attributeBonus;
            breakdown["inferred_attribute_match"] = attributeBonus;
        }

        var measurementBonus = Math.Min(6, CountTokenOverlap(unit.NormalizedMeasurementsText, ruleText) * 2);
        if (measurementBonus > 0)
        {
            score += measurementBonus;
            breakdown["measurement_match"] = measurementBonus;
        }

        // Each distinct required-fact token found in the unit's query text earns 3, so four tokens
        // reach the cap of 12.
        var requiredFactBonus = Math.Min(12, CountRequiredFactOverlap(rawRequiredFacts, unit) * 3);
        if (requiredFactBonus > 0)
        {
            score += requiredFactBonus;
            breakdown["required_fact_overlap"] = requiredFactBonus;
        }

        // Both JSON elements are cloned, so the candidate stays readable after their source
        // JsonDocument is disposed. A missing detail becomes an empty object rather than an
        // Undefined element.
        return new MechanicalRuleCandidate
        {
            RuleId = ruleId,
            Code = ReadString(item, "code"),
            Title = ReadString(item, "title"),
            PrimaryView = primaryView,
            Score = score,
            ScoreBreakdown = breakdown,
            ViewMatched = primaryViewMatched || secondaryViewMatched,
            IndexEntry = item.Clone(),
            RuleDetail = ruleDetail.ValueKind == JsonValueKind.Undefined ? EmptyJsonObject() : ruleDetail.Clone()
        };
    }

    /// <summary>
    /// Clones the parsed root because the root of a disposed JsonDocument can no longer be read.
    /// </summary>
    private static JsonElement EmptyJsonObject()
    {
        using var doc = JsonDocument.Parse("{}");
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Gathers every rule field that scoring matches against, skipping blank parts, and normalises
    /// the result with CleanKnowledgeText. The detail adds its title, its category and the text
    /// extracted from source_semantics and verification_rule, but only when the detail is a JSON
    /// object.
    /// </summary>
    private static string BuildRuleScoringText(
        JsonElement item,
        JsonElement ruleDetail,
        string primaryView,
        IReadOnlyList<string> secondaryViews,
        JsonElement retrieval,
        IReadOnlyList<string> requiredModelFacts)
    {
        var parts = new List<string>
        {
            ReadString(item, "title"),
            ReadString(item, "knowledge_category"),
            primaryView,
            string.Join(' ', secondaryViews),
            ReadString(retrieval, "retrieval_sentence"),
            string.Join(' ', ReadStringArray(retrieval, "keywords")),
            string.Join(' ', ReadStringArray(retrieval, "aliases")),
            string.Join(' ', ReadStringArray(item, "pattern_types")),
            string.Join(' ', ReadStringArray(item, "required_fact_tags")),
            string.Join(' ', ReadStringArray(item, "trigger_relations")),
            string.Join(' ', ReadStringArray(item, "bad_if_tags")),
            string.Join(' ', ReadStringArray(item, "good_if_tags")),
            string.Join(' ', requiredModelFacts)
        };

        if (ruleDetail.ValueKind == JsonValueKind.Object)
        {
            parts.Add(ReadString(ruleDetail, "title"));
            parts.Add(ReadString(ruleDetail, "knowledge_category"));

            if (ruleDetail.TryGetProperty("source_semantics", out var source))
            {
                parts.Add(ExtractRetrievalChainText(source));
            }

            if (ruleDetail.TryGetProperty("verification_rule", out var rule))
            {
                parts.Add(ExtractRetrievalChainText(rule));
            }
        }

        return CleanKnowledgeText(string.Join(" ", parts.Where(value => !string.IsNullOrWhiteSpace(value))));
    }

    /// <summary>
    /// Merges required_model_facts and required_facts, drops case-insensitive duplicates and keeps
    /// first-seen order. A detail that is not an object, or that lacks an object verification_rule,
    /// gives an empty list.
    /// </summary>
    private static List<string> ReadRuleRequiredModelFacts(JsonElement ruleDetail)
    {
        if (ruleDetail.ValueKind != JsonValueKind.Object ||
            !ruleDetail.TryGetProperty("verification_rule", out var rule) ||
            rule.ValueKind != JsonValueKind.Object)
        {
            return [];
        }

        return ReadStringArray(rule, "required_model_facts")
            .Concat(ReadStringArray(rule, "required_facts"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
    /// <summary>
    /// Counts distinct cleaned values that occur in the text plus required facts, either as a whole
    /// substring or through any shared token. Given three values, one a substring, one sharing only
    /// a token and one sharing nothing, the result is 2.
    /// </summary>
    private static int CountSemanticMatches(IEnumerable<string> values, string text, IReadOnlyList<string> requiredFacts)
    {
        var haystack = text + " " + string.Join(' ', requiredFacts);
        return values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(CleanKnowledgeText)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count(value =>
                haystack.Contains(value, StringComparison.OrdinalIgnoreCase) ||
                Tokenize(value).Any(token => Tokenize(haystack).Contains(token)));
    }

    /// <summary>
    /// Counts distinct left tokens that also appear among right's tokens, and returns 0 when either
    /// side is blank.
    /// </summary>
    private static int CountTokenOverlap(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return 0;
        var rightTokens = Tokenize(right);
        return Tokenize(left).Count(rightTokens.Contains);
    }

    private static int CountRequiredFactOverlap(IReadOnlyList<string> requiredFacts, MechanicalLocalUnit unit)
    {
        if (requiredFacts.Count == 0) return 0;
        // The unit side is tokenized once from BuildKnowledgeRetrievalQuery's text. Fact tokens
        // are deduplicated across all facts before counting, so a token shared by two facts scores
        // once.
        var unitText = BuildKnowledgeRetrievalQuery(unit);
        var unitTokens = Tokenize(unitText);
        return requiredFacts
            .SelectMany(fact => Tokenize(fact))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count(unitTokens.Contains);
    }

    private static bool IsRefinedRuleId(string ruleId)
    {
        // The prefixes are compared as literal text, so "18." matches "18.2" but not "180".
        // Chapters 18 (parts) to 24 (the assembly package's 19–24) are refined.
        return Enumerable.Range(18, 7).Any(chapter => ruleId.StartsWith(chapter.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns a case-insensitive set, so a repeated word counts once. Callers use membership
    /// tests, not term frequency.
    /// </summary>
    private static HashSet<string> Tokenize(string text)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddSearchTokens(set, text);
        return set;
    }

    private static void AddSearchTokens(HashSet<string> tokens, string text)
    {
        var current = new StringBuilder();
        // Underscores and hyphens become spaces so that snake_case and hyphenated tags split into
        // words, and any other non-letter, non-digit, non-CJK character also ends a segment.
        var normalized = text.Replace('_', ' ').Replace('-', ' ');
        foreach (var ch in normalized)
        {
            if (char.IsLetterOrDigit(ch) || IsCjk(ch))
            {
                current.Append(char.ToLowerInvariant(ch));
                continue;
            }

            AddSearchSegment(tokens, current.ToString());
            current.Clear();
        }

        AddSearchSegment(tokens, current.ToString());
    }

    private static void AddSearchSegment(HashSet<string> tokens, string segment)
    {
        if (string.IsNullOrWhiteSpace(segment)) return;
        segment = segment.Trim().ToLowerInvariant();
        // Unlike the BM25 variant, a segment of 2 or more characters is also kept whole. A
        // 5-character CJK run yields the run itself plus 4 bigrams, 3 trigrams and 2 four-grams,
        // at most 10 tokens.
        if (segment.Length >= 2) tokens.Add(segment);
        if (!segment.Any(IsCjk)) return;

        // Chinese CAD labels need sub-word matching so that "空刀槽" can match "空刀槽起始面".
        for (var size = 2; size <= 4; size++)
        {
            if (segment.Length < size) continue;
            for (var i = 0; i <= segment.Length - size; i++)
            {
                tokens.Add(segment.Substring(i, size));
            }
        }
    }

    /// <summary>
    /// Covers the CJK Extension A, Unified Ideographs and Compatibility Ideographs blocks. It tests
    /// single UTF-16 chars, so ideographs stored as surrogate pairs are not recognised.
    /// </summary>
    private static bool IsCjk(char ch)
    {
        return (ch >= '\u3400' && ch <= '\u4DBF') ||
               (ch >= '\u4E00' && ch <= '\u9FFF') ||
               (ch >= '\uF900' && ch <= '\uFAFF');
    }

    /// <summary>
    /// Joins a local-unit JSON element's pattern type, view, reason, roles, components and missing
    /// facts, skipping blank values. Unlike BuildUnitIntentText, the result is not passed through
    /// CleanKnowledgeText.
    /// </summary>
    private static string BuildLocalUnitSearchText(JsonElement element)
    {
        return string.Join(" ",
        new[]
        {
            ReadString(element, "pattern_type"),
            ReadString(element, "primary_view"),
            ReadString(element, "reason"),
            string.Join(" ", ReadStringArray(element, "roles")),
            string.Join(" ", ReadStringArray(element, "components")),
            string.Join(" ", ReadStringArray(element, "missing_facts"))
        }
        .Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// Maps a pattern type to a view name with lowercase substring tests checked from top to
    /// bottom, so the first match wins. When nothing matches, it returns an empty string.
    /// </summary>
    private static string InferPrimaryView(string patternType)
    {
        var value = patternType.ToLowerInvariant();
        if (value.Contains("machined") || value.Contains("unmachined") || value.Contains("surface") || value.Contains("boundary")) return "surface_role_boundary";
        // Order settles overlaps: flange_fit hits flange before fit and becomes part_local_shape.
        if (value.Contains("boss") || value.Contains("register") || value.Contains("flange") || value.Contains("step")) return "part_local_shape";
        if (value.Contains("contact") || value.Contains("fit")) return "assembly_contact_fit";
        if (value.Contains("locating") || value.Contains("limit") || value.Contains("datum")) return "locating_limit_datum";
        if (value.Contains("disassembly") || value.Contains("maintenance") || value.Contains("access")) return "disassembly_maintenance_access";
        // bearing_seal hits seal here before bearing is tested and becomes
        // lubrication_sealing_flow.
        if (value.Contains("lubrication") || value.Contains("seal") || value.Contains("flow") || value.Contains("pipe") || value.Contains("drain") || value.Contains("air")) return "lubrication_sealing_flow";
        if (value.Contains("shaft") || value.Contains("bearing") || value.Contains("stress") || value.Contains("strength") || value.Contains("stiffness") || value.Contains("support")) return "load_strength_stiffness";
        if (value.Contains("hydraulic") || value.Contains("pneumatic") || value.Contains("safety")) return "operation_safety_environment";
        if (value.Contains("ergonomic") || value.Contains("environment") || value.Contains("thermal") ||
            value.Contains("corrosion") || value.Contains("vibration") || value.Contains("noise")) return "operation_safety_environment";
        // Process words map to part_local_shape only when no earlier group matched. welding_seal,
        // for example, has already returned lubrication_sealing_flow.
        if (value.Contains("casting") || value.Contains("forging") || value.Contains("stamping") || value.Contains("welding") ||
            value.Contains("powder") || value.Contains("plastic") || value.Contains("ceramic") || value.Contains("rubber") ||
            value.Contains("adhesive") || value.Contains("heat")) return "part_local_shape";
        if (value.Contains("precision") || value.Contains("guideway")) return "locating_limit_datum";
        if (value.Contains("frame") || value.Contains("base")) return "load_strength_stiffness";
        return string.Empty;
    }
}
