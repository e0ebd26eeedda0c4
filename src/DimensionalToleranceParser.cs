/*
 * Turns a dimension annotation's text into a case-insensitive dictionary of tolerance facts. Parse
 * first normalizes the text by unwrapping stacked-fraction codes and dropping formatting codes and
 * braces, and every later step reads that normalized string. From it come the dimension kind (from
 * a leading R, a diameter sign or the object name), the nominal size (by a pattern chosen from
 * that kind), ISO-style fit designations and explicit deviations. Warnings collect conditions such
 * as a missing nominal size or a lone designation. LooksLikeTolerance is a cheaper yes/no check on
 * similar patterns.
 */
using System.Globalization;
using System.Text.RegularExpressions;

internal static class DimensionalToleranceParser
{
    /// <summary>
    /// One or two letters with no letter before them, then grade 01, 0 or 1–18. The (?!\d)
    /// lookahead rejects "H19" rather than matching it as H1; "H7/g6" yields H7 and g6. The radius
    /// prefix that starts a text ("R5") is no designation.
    /// </summary>
    private static readonly Regex FitDesignationRegex = new(
        @"(?<![A-Za-z])(?!(?<=^\s*)[Rr]\s*\d)(?<letters>[A-Za-z]{1,2})\s*(?<grade>01|0|1[0-8]|[1-9])(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a parenthesized upper/lower pair such as "(+0.021/0)" or "(-0,01 / −0,03)". Signs
    /// may be ASCII or the Unicode minus, and TryParseNumber later strips inner spaces and maps
    /// commas.
    /// </summary>
    private static readonly Regex ExplicitDeviationRegex = new(
        @"\(\s*(?<upper>[+\-−]?\s*\d+(?:[.,]\d+)?)\s*/\s*(?<lower>[+\-−]?\s*\d+(?:[.,]\d+)?)\s*\)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a symmetric deviation such as "±0.05". ExtractDeviations falls back to it only when
    /// no parenthesized pair parses.
    /// </summary>
    private static readonly Regex PlusMinusRegex = new(
        @"[±]\s*(?<value>\d+(?:[.,]\d+)?)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static Dictionary<string, object?> Parse(
        string? text,
        string rawText = "",
        double? measurement = null,
        string objectName = "")
    {
        // Worked example, "Φ20H7(+0.021/0)": the kind is diameter, the nominal is 20, there is one
        // hole designation H7, and the deviations are +0.021 and 0 from the explicit pair. The
        // single-designation warning is added.
        var normalized = Normalize(text);
        var dimensionKind = DetectDimensionKind(normalized, objectName);
        var nominal = ExtractNominalSize(normalized, measurement, dimensionKind);
        var designations = ExtractFitDesignations(normalized);
        var (upper, lower, deviationSource) = ExtractDeviations(normalized);
        var warnings = new List<string>();

        if (dimensionKind == "radius" && designations.Count > 0)
            warnings.Add("fit_designation_applied_to_radius_dimension");
        // One designation cannot name both hole and shaft, so exactly one is flagged. Zero, two or
        // more designations add no warning here.
        if (designations.Count == 1)
            warnings.Add("single_tolerance_designation_does_not_define_complete_hole_shaft_fit");
        if (nominal is null)
            warnings.Add("nominal_size_not_parsed");

        // Only the first designation of each role is used. Mixed-case letters get role unknown and
        // never fill either slot.
        var holeDesignation = designations.FirstOrDefault(item => Equals(item["role"], "hole"));
        var shaftDesignation = designations.FirstOrDefault(item => Equals(item["role"], "shaft"));
        var fitDesignationText = string.Join("/", designations.Select(item =>
            Convert.ToString(item["designation"], CultureInfo.InvariantCulture)));
        // A radius is doubled so the interface value is a diameter, e.g. R5 gives 10. Other kinds
        // pass the nominal through, and a missing nominal stays null.
        var interfaceDiameter = nominal.HasValue
            ? dimensionKind == "radius" ? nominal.Value * 2.0 : nominal
            : null;

        // Keys are compared ignoring case, so callers can read them in any casing.
        return new(StringComparer.OrdinalIgnoreCase)
        {
            ["dimension_kind"] = dimensionKind,
            ["nominal_size_mm"] = nominal,
            ["interface_diameter_mm"] = interfaceDiameter,
            ["fit_code"] = string.IsNullOrWhiteSpace(fitDesignationText) ? null : fitDesignationText,
            ["fit_grade"] = string.IsNullOrWhiteSpace(fitDesignationText) ? null : fitDesignationText,
            ["fit_designations"] = designations,
            ["hole_tolerance_designation"] = holeDesignation?["designation"],
            ["shaft_tolerance_designation"] = shaftDesignation?["designation"],
            ["fit_completeness"] = holeDesignation is not null && shaftDesignation is not null
                ? "hole_and_shaft_pair"
                : designations.Count > 0 ? "single_designation" : "none",
            ["upper_deviation_mm"] = upper,
            ["lower_deviation_mm"] = lower,
            ["deviation_source"] = deviationSource,
            ["raw_text"] = rawText,
            ["text"] = normalized,
            ["parse_warnings"] = warnings
        };
    }

    public static bool LooksLikeTolerance(string rawText, string text)
    {
        // Returns true in three cases. The combined texts hold a literal backslash-S stacking
        // code, matched ignoring case so backslash-s also counts. Either normalized text holds a
        // fit designation. Or a +, - or ± sign is followed by a digit, as in "-5".
        var combined = $"{rawText} {text}";
        return combined.Contains(@"\S", StringComparison.OrdinalIgnoreCase)
               || FitDesignationRegex.IsMatch(Normalize(rawText)) || FitDesignationRegex.IsMatch(Normalize(text))
               || Regex.IsMatch(combined, @"[+\-±]\s*\d+(?:\.\d+)?", RegexOptions.CultureInvariant);
    }

    private static List<Dictionary<string, object?>> ExtractFitDesignations(string text)
    {
        var items = new List<Dictionary<string, object?>>();
        foreach (Match match in FitDesignationRegex.Matches(text))
        {
            var letters = match.Groups["letters"].Value;
            var grade = match.Groups["grade"].Value;
            // Case decides the role: all-uppercase letters ("H") mark a hole, all-lowercase
            // letters ("g") a shaft, and a mixed pair like "Js" is unknown.
            var role = letters == letters.ToUpperInvariant()
                ? "hole"
                : letters == letters.ToLowerInvariant() ? "shaft" : "unknown";
            items.Add(new Dictionary<string, object?>
            {
                ["designation"] = letters + grade,
                ["fundamental_deviation"] = letters,
                ["it_grade"] = grade,
                ["role"] = role
            });
        }
        return items;
    }

    private static string DetectDimensionKind(string text, string objectName)
    {
        // Radius is tested before diameter, so a text starting with R or r and a digit is a radius
        // even if it also contains a diameter sign.
        if (Regex.IsMatch(text, @"^\s*R\s*\d", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            || objectName.Contains("RadialDimension", StringComparison.OrdinalIgnoreCase))
            return "radius";
        if (text.IndexOfAny(['Φ', 'φ', '⌀', 'Ø']) >= 0
            || objectName.Contains("DiametricDimension", StringComparison.OrdinalIgnoreCase))
            return "diameter";
        return "linear_or_unspecified";
    }

    private static double? ExtractNominalSize(string text, double? measurement, string dimensionKind)
    {
        // A radius reads the number after the leading R, and a diameter reads the number after the
        // first diameter sign. Any other kind takes the first number anywhere in the text.
        var pattern = dimensionKind switch
        {
            "radius" => @"^\s*R\s*(?<value>\d+(?:[.,]\d+)?)",
            "diameter" => @"[Φφ⌀Ø]\s*(?<value>\d+(?:[.,]\d+)?)",
            _ => @"(?<value>\d+(?:[.,]\d+)?)"
        };
        var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (match.Success && TryParseNumber(match.Groups["value"].Value, out var parsed))
            return parsed;
        // The measured value is the fallback only when it is positive. A null, zero or negative
        // measurement yields null, which Parse reports as nominal_size_not_parsed.
        return measurement > 0 ? measurement : null;
    }

    private static (double? Upper, double? Lower, string? Source) ExtractDeviations(string text)
    {
        var explicitMatch = ExplicitDeviationRegex.Match(text);
        // Both halves must parse for the pair to count; otherwise the plus-minus form is tried.
        if (explicitMatch.Success
            && TryParseNumber(explicitMatch.Groups["upper"].Value, out var upper)
            && TryParseNumber(explicitMatch.Groups["lower"].Value, out var lower))
            return (upper, lower, "explicit_upper_lower");

        var plusMinus = PlusMinusRegex.Match(text);
        if (plusMinus.Success && TryParseNumber(plusMinus.Groups["value"].Value, out var value))
            return (value, -value, "explicit_plus_minus");

        return (null, null, null);
    }

    private static bool TryParseNumber(string text, out double value)
    {
        // Removing spaces lets "+ 0.021" parse. The Unicode minus becomes '-' and a decimal comma
        // becomes '.', so "−0,01" gives -0.01 under the invariant culture.
        var normalized = text.Replace(" ", "", System.StringComparison.Ordinal)
            .Replace('−', '-')
            .Replace(',', '.');
        return double.TryParse(
            normalized,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value);
    }

    private static string Normalize(string? text)
    {
        var value = text ?? "";
        // Stacked codes with a caret become slash-separated, e.g. "\S+0.021^0;" becomes
        // "+0.021/0". This must run before the next replace, which would keep the caret in the
        // text.
        value = Regex.Replace(value, @"\\S([^;]+)\^([^;]*);", "$1/$2", RegexOptions.CultureInvariant);
        value = Regex.Replace(value, @"\\S([^;]+);", "$1", RegexOptions.CultureInvariant);
        // Codes starting with backslash A or H, up to their semicolon, are dropped. Then braces
        // are removed and whitespace runs collapse to one trimmed space, and a null text becomes
        // empty.
        value = Regex.Replace(value, @"\\[AH][^;]*;", "", RegexOptions.CultureInvariant);
        value = value.Replace("{", "", System.StringComparison.Ordinal).Replace("}", "", System.StringComparison.Ordinal);
        return Regex.Replace(value, @"\s+", " ").Trim();
    }
}
