/*
 * Turns loosely keyed JSON from clients or the audit tool into SkillStep lists. NormalizeSteps
 * finds the steps array and reads each object's fields through Property, which tries several
 * spellings in order and ignores case. ToClr converts argument values to plain CLR values,
 * recursing into arrays and objects.
 */
using System.Text.Json;

internal static class SkillFlow
{
    /// <summary>
    /// Reads the steps of {steps:[…]} or of a modeling plan {modelingPlan:{steps:[…]}}; keys are
    /// matched ignoring case, and missing or null steps give an empty list.
    /// </summary>
    public static List<SkillStep> NormalizeSteps(JsonElement root)
    {
        // A bare array is taken as the steps. Otherwise a top-level steps key is used, and the
        // modeling plan is tried under either spelling only when that key is not an array.
        var steps = root.ValueKind == JsonValueKind.Array ? root : Property(root, "steps");
        if (steps.ValueKind != JsonValueKind.Array)
        {
            var plan = Property(root, "modelingPlan", "modeling_plan");
            steps = Property(plan, "steps");
        }

        var result = new List<SkillStep>();
        if (steps.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        // Entries that are not objects are skipped, so strings or numbers in the list give fewer
        // steps rather than an error.
        foreach (var item in steps.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object))
        {
            var arguments = Property(item, "arguments");
            result.Add(new SkillStep
            {
                Skill = Text(Property(item, "skill", "skillName", "skill_name")),
                Name = Text(Property(item, "name")),
                SourceFeature = Text(Property(item, "source_feature", "sourceFeature")),
                Arguments = arguments.ValueKind == JsonValueKind.Object
                    ? arguments.EnumerateObject().ToDictionary(p => p.Name, p => ToClr(p.Value))
                    : new Dictionary<string, object?>()
            });
        }

        return result;
    }

    /// <summary>
    /// Names are tried in the given order and the first match wins, so "skill" is preferred to
    /// "skillName" when both exist. A non-object element gives default, which Text reads as empty.
    /// </summary>
    private static JsonElement Property(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return default;
        }

        foreach (var name in names)
        {
            foreach (var property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return property.Value;
                }
            }
        }

        return default;
    }

    /// <summary>
    /// Values that are not strings are rendered as their JSON text; for example, a numeric name 5
    /// becomes "5".
    /// </summary>
    private static string Text(JsonElement value) =>
        value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? "" : value.ToString();

    /// <summary>
    /// Every number becomes a double, so an argument 3 arrives as 3.0. Duplicate keys within one
    /// object make ToDictionary throw.
    /// </summary>
    private static object? ToClr(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number => value.GetDouble(),
        JsonValueKind.String => value.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Array => value.EnumerateArray().Select(ToClr).ToList<object?>(),
        JsonValueKind.Object => value.EnumerateObject().ToDictionary(p => p.Name, p => ToClr(p.Value)),
        _ => null
    };
}
