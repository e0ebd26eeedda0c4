/// <summary>
/// The lesson plan of a standard: one step per modeling step, with its label and spoken text.
/// </summary>
internal sealed class LessonBuilder
{
    private readonly TeachingLanguageDesigner _designer;

    public LessonBuilder(TeachingLanguageDesigner designer)
    {
        _designer = designer;
    }

    public List<LessonStep> Build(StandardAnswer standard)
    {
        var script = _designer.Design(standard);
        return standard.Steps.Select((step, index) =>
        {
            var voice = index < script.Steps.Count ? script.Steps[index].VoiceText : "";
            return new LessonStep
            {
                Order = index + 1,
                Title = TeachingLanguageDesigner.LabelFor(step.Skill, step.Name),
                VoiceText = string.IsNullOrWhiteSpace(voice) ? TeachingLanguageDesigner.FallbackVoiceText(step) : voice,
                Expected = step
            };
        }).ToList();
    }
}
