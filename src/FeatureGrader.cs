/// <summary>
/// Grades modeling steps by method first (the same skill), then by the key parameters that
/// TeachingLanguageDesigner names for that skill.
/// </summary>
internal sealed class FeatureGrader
{
    public const double ToleranceMm = 0.01;

    /// <summary>
    /// The bound is inclusive and absolute: expected 5 matches 5.005 but not 5.02.
    /// </summary>
    public static bool NumbersMatch(double expected, double actual) => Math.Abs(expected - actual) <= ToleranceMm;

    public StepCompareResult Compare(int stepIndex, SkillStep? expected, SkillStep? actual)
    {
        var result = new StepCompareResult { StepIndex = stepIndex, Expected = expected, Actual = actual };
        // A null expected means the learner has an extra step; the message uses actual's skill,
        // which may itself be null.
        if (expected is null)
        {
            result.Messages.Add($"第 {stepIndex + 1} 步多余：标准答案没有这一步（{actual?.Skill}）。");
            return result;
        }

        var label = TeachingLanguageDesigner.LabelFor(expected.Skill, expected.Name);
        if (actual is null)
        {
            result.Messages.Add($"第 {stepIndex + 1} 步缺失：应完成 {label}。");
            return result;
        }

        // Skills compare ignoring case; a different skill returns at once, before any parameter is
        // checked.
        if (!string.Equals(expected.Skill, actual.Skill, StringComparison.OrdinalIgnoreCase))
        {
            result.Messages.Add($"第 {stepIndex + 1} 步方法不一致：应为 {label}，实际为 {TeachingLanguageDesigner.LabelFor(actual.Skill, actual.Name)}。");
            return result;
        }

        // Only the core parameters of the expected step are checked; extra actual arguments are
        // ignored, and each mismatch adds its own message.
        foreach (var (key, expectedValue) in TeachingLanguageDesigner.CoreParameters(expected))
        {
            if (!actual.Arguments.TryGetValue(key, out var actualValue))
            {
                result.Messages.Add($"{label}缺少参数 {key}，应为 {expectedValue}。");
            }
            else if (!ValuesMatch(expectedValue, actualValue))
            {
                result.Messages.Add($"{label}参数 {key} 不一致：应为 {expectedValue}，实际为 {actualValue}。");
            }
        }

        // The early returns above leave Ok as constructed; it is set only here, true when no
        // parameter message was added.
        result.Ok = result.Messages.Count == 0;
        return result;
    }

    public GradeReport Grade(List<LessonStep> lesson, List<SkillStep> actual)
    {
        // The longer list sets the count: 4 lesson steps, 5 actual steps and 3 matches give 3/5 =
        // 60.0 and not passed; no steps at all gives 0.
        var count = Math.Max(lesson.Count, actual.Count);
        var steps = Enumerable.Range(0, count)
            .Select(index => Compare(index, index < lesson.Count ? lesson[index].Expected : null, index < actual.Count ? actual[index] : null))
            .ToList();
        var okCount = steps.Count(step => step.Ok);
        return new GradeReport
        {
            Steps = steps,
            Score = count == 0 ? 0 : Math.Round(100.0 * okCount / count, 1),
            Passed = count > 0 && okCount == count
        };
    }

    private static bool ValuesMatch(object? expected, object? actual)
    {
        // Values compare as numbers only when both read as numbers; otherwise their text is
        // compared ignoring case.
        if (TeachingLanguageDesigner.TryGetNumber(expected, out var expectedNumber)
            && TeachingLanguageDesigner.TryGetNumber(actual, out var actualNumber))
        {
            return NumbersMatch(expectedNumber, actualNumber);
        }

        return string.Equals(Convert.ToString(expected), Convert.ToString(actual), StringComparison.OrdinalIgnoreCase);
    }
}
