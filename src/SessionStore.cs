/*
 * Keeps learning sessions in memory by id and moves each one through its lesson steps as
 * observations arrive. Start builds a session's steps once from a standard answer. The submit and
 * poll methods compare the newest observed step with the current step, and through Record they
 * append the result and advance the step index on success. CheckActiveDocumentForCurrentStep
 * judges a few steps from the live document and returns a guard, which
 * AcceptCurrentStepFromLiveState records only if the session is still on that step. SubmitTest
 * grades all steps at once and ends the session.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Agent4.Api;
using Agent4.Api.Runtime.Diagnostics;

/// <summary>
/// The open teaching and testing sessions. Each session is changed under its own lock, since
/// polls of one session may run concurrently.
/// </summary>
internal sealed class SessionStore
{
    /// <summary>
    /// Maps each plane-sketch skill to the names the active sketch's reference plane may carry. The
    /// first name is the one shown in the correction message, and any skill listed here is judged
    /// from the live document.
    /// </summary>
    private static readonly Dictionary<string, string[]> PlaneNames = new()
    {
        ["create_front_plane_sketch"] = new[] { "前视基准面", "Front Plane", "Front" },
        ["create_top_plane_sketch"] = new[] { "上视基准面", "Top Plane", "Top" },
        ["create_right_plane_sketch"] = new[] { "右视基准面", "Right Plane", "Right" },
    };

    /// <summary>
    /// Sessions are not removed in this class. The concurrent dictionary covers adding and looking
    /// up, while each session's own fields are guarded by locking on the session object.
    /// </summary>
    private readonly ConcurrentDictionary<string, LearningSession> _sessions = new();

    /// <summary>
    /// The id is a fresh GUID in 32-digit form without hyphens. The lesson steps are built once
    /// here, and CurrentStepIndex indexes into this list.
    /// </summary>
    public LearningSession Start(string mode, StandardAnswer standard, LessonBuilder lessonBuilder)
    {
        var session = new LearningSession
        {
            SessionId = Guid.NewGuid().ToString("N"),
            Mode = mode,
            StandardId = standard.StandardId,
            Title = standard.Title,
            LessonSteps = lessonBuilder.Build(standard),
            CreatedAt = DateTime.UtcNow
        };
        _sessions[session.SessionId] = session;
        return session;
    }

    public bool TryGet(string id, [NotNullWhen(true)] out LearningSession? session) => _sessions.TryGetValue(id, out session);

    /// <summary>
    /// Grades the newest observed step against the current lesson step; every attempt is recorded.
    /// </summary>
    public StepCompareResult SubmitTeachingObservation(LearningSession session, List<SkillStep> actual, FeatureGrader grader)
    {
        // The lock serialises this call with polls of the same session, so two matches arriving
        // together cannot both advance past the same step.
        lock (session)
        {
            var result = CompareCurrent(session, actual, grader);
            Record(session, result);
            return result;
        }
    }

    /// <summary>
    /// As SubmitTeachingObservation, but a poll that does not match leaves no trace.
    /// </summary>
    public StepCompareResult PollTeachingObservation(LearningSession session, List<SkillStep> actual, FeatureGrader grader)
    {
        lock (session)
        {
            var result = CompareCurrent(session, actual, grader);
            if (result.Ok)
            {
                Record(session, result);
            }
            return result;
        }
    }

    /// <summary>
    /// Judges the current step from the live document where the feature tree cannot show it yet:
    /// a new part, a sketch on a standard plane, a dimensioned circle, leaving the sketch. Null for
    /// every other step, which the feature-tree audit judges.
    /// </summary>
    public StepCompareResult? CheckActiveDocumentForCurrentStep(LearningSession session, SolidWorksDocumentStatus status)
    {
        lock (session)
        {
            // A finished session also returns null, the same as an unhandled skill.
            if (session.CurrentStepIndex >= session.LessonSteps.Count)
            {
                return null;
            }

            var expected = session.LessonSteps[session.CurrentStepIndex].Expected;
            var skill = expected.Skill;
            // Plane skills are recognised through PlaneNames, so adding a plane there also routes
            // its skill here.
            if (skill != "create_new_part" && skill != "draw_circle_diameter_mm" && skill != "exit_sketch" && !PlaneNames.ContainsKey(skill))
            {
                return null;
            }

            var result = new StepCompareResult { StepIndex = session.CurrentStepIndex, Expected = expected };
            var label = TeachingLanguageDesigner.LabelFor(skill, expected.Name);
            // Without a connection or an open document the step fails with the status's own
            // message, before any skill-specific check runs.
            if (!status.Connected || !status.HasDocument)
            {
                result.Messages.Add($"{label}：{status.Message}");
                return result;
            }

            if (skill == "create_new_part")
            {
                if (status.TypeName != "part") result.Messages.Add($"当前文档是 {status.TypeName}，应新建零件。");
            }
            else if (skill == "exit_sketch")
            {
                if (status.ActiveSketch) result.Messages.Add($"草图 {status.ActiveSketchName} 仍在编辑中，请退出草图。");
            }
            else if (!status.ActiveSketch)
            {
                result.Messages.Add($"{label}：当前没有正在编辑的草图。");
            }
            else if (PlaneNames.TryGetValue(skill, out var planes))
            {
                // Any of the plane's names matches, ignoring case; for example, a reference named
                // "front plane" passes create_front_plane_sketch.
                if (!planes.Any(plane => string.Equals(status.ActiveSketchReferenceName, plane, StringComparison.OrdinalIgnoreCase)))
                {
                    result.Messages.Add($"草图所在基准面为 {status.ActiveSketchReferenceName}，应为 {planes[0]}。");
                }
            }
            else
            {
                CheckCircle(expected, status, result.Messages);
            }

            result.Ok = result.Messages.Count == 0;
            if (result.Ok)
            {
                // The actual step copies the expected arguments into a new dictionary instead of
                // reading them back from the document. It is named after the active sketch, or
                // after the document title when no sketch name is set.
                result.Actual = new SkillStep { Skill = skill, Name = string.IsNullOrWhiteSpace(status.ActiveSketchName) ? status.Title : status.ActiveSketchName, Arguments = new(expected.Arguments) };
            }
            return result;
        }
    }

    /// <summary>
    /// Records a guard only while the session is still on the step it was made for, so a guard
    /// overtaken by another submission is dropped. It is recorded whatever its Ok value, but only
    /// an Ok guard advances the step.
    /// </summary>
    public void AcceptCurrentStepFromLiveState(LearningSession session, StepCompareResult guard)
    {
        lock (session)
        {
            if (guard.StepIndex == session.CurrentStepIndex)
            {
                Record(session, guard);
            }
        }
    }

    public GradeReport SubmitTest(LearningSession session, List<SkillStep> actual, FeatureGrader grader)
    {
        lock (session)
        {
            // Test mode grades the whole list at once and replaces ObservedSteps and Reports
            // rather than appending to them. The index is set past the end so later comparisons
            // report completion.
            var report = grader.Grade(session.LessonSteps, actual);
            // ToList copies the list, so later changes to the caller's list do not reach the
            // session.
            session.ObservedSteps = actual.ToList();
            session.Reports = report.Steps;
            session.FinalReport = report;
            session.CurrentStepIndex = session.LessonSteps.Count;
            session.Status = "completed";
            return report;
        }
    }

    private static StepCompareResult CompareCurrent(LearningSession session, List<SkillStep> actual, FeatureGrader grader)
    {
        // After the last step the result keeps Ok false and carries a completion message, so it is
        // recorded but cannot advance the index.
        if (session.CurrentStepIndex >= session.LessonSteps.Count)
        {
            return new StepCompareResult
            {
                StepIndex = session.CurrentStepIndex,
                Actual = actual.LastOrDefault(),
                Messages = { "本次教学的所有步骤已经完成。" }
            };
        }

        // Only the newest observed step is compared, and an empty list passes null to the grader
        // as the actual step.
        return grader.Compare(session.CurrentStepIndex, session.LessonSteps[session.CurrentStepIndex].Expected, actual.LastOrDefault());
    }

    private static void Record(LearningSession session, StepCompareResult result)
    {
        // A result with no actual step still adds to Reports, but adds nothing to ObservedSteps.
        if (result.Actual is not null)
        {
            session.ObservedSteps.Add(result.Actual);
        }
        session.Reports.Add(result);
        // The bound check keeps the index within the lesson. For example, an Ok result at index 2
        // of a three-step lesson moves the index to 3 and marks the session completed.
        if (result.Ok && session.CurrentStepIndex < session.LessonSteps.Count)
        {
            session.CurrentStepIndex++;
            if (session.CurrentStepIndex >= session.LessonSteps.Count)
            {
                session.Status = "completed";
            }
        }
    }

    private static void CheckCircle(SkillStep expected, SolidWorksDocumentStatus status, List<string> messages)
    {
        // A missing or non-numeric diameter in the standard step fails the check, since there is
        // no size to compare the circle against.
        if (!expected.Arguments.TryGetValue("diameter_mm", out var value) || !TeachingLanguageDesigner.TryGetNumber(value, out var diameter))
        {
            messages.Add("标准步骤没有给出圆的直径。");
            return;
        }

        // Centre coordinates are optional. When the standard gives none, or the document reports
        // no local centre, any position is accepted for that axis.
        expected.Arguments.TryGetValue("cx_mm", out var cxValue);
        expected.Arguments.TryGetValue("cy_mm", out var cyValue);
        var hasCx = TeachingLanguageDesigner.TryGetNumber(cxValue, out var cx);
        var hasCy = TeachingLanguageDesigner.TryGetNumber(cyValue, out var cy);
        // A circle counts only if it is full, matches the diameter, and matches each centre
        // coordinate both sides provide. For example, a standard of diameter 20 with cx 0 accepts
        // a full 20 mm circle at x 0, or one whose x centre is not reported.
        var circle = status.ActiveSketchCircles.Any(item => item.IsFullCircle
            && FeatureGrader.NumbersMatch(diameter, item.DiameterMm)
            && (!hasCx || item.CenterXLocalMm is null || FeatureGrader.NumbersMatch(cx, item.CenterXLocalMm.Value))
            && (!hasCy || item.CenterYLocalMm is null || FeatureGrader.NumbersMatch(cy, item.CenterYLocalMm.Value)));
        if (!circle)
        {
            messages.Add($"草图中没有直径 {diameter:0.###} 毫米的整圆（圆心位置需与标准一致）。");
        }
        else if (!status.ActiveSketchDimensions.Any(item => FeatureGrader.NumbersMatch(diameter, item.ValueMm)))
        {
            messages.Add($"圆已画出，请用智能尺寸把直径标注为 {diameter:0.###} 毫米。");
        }
    }
}
