/*
 * Holds one learning session's mutable state as settable properties: lesson steps, observed steps,
 * per-step comparison reports, an optional final grade and a status.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

namespace Agent4.Api;

internal sealed class LearningSession
{
    public string SessionId { get; set; } = "";
    public string Mode { get; set; } = "";
    public string StandardId { get; set; } = "";
    public string Title { get; set; } = "";
    public List<LessonStep> LessonSteps { get; set; } = new();
    public List<SkillStep> ObservedSteps { get; set; } = new();
    public int CurrentStepIndex { get; set; }
    public List<StepCompareResult> Reports { get; set; } = new();
    public GradeReport? FinalReport { get; set; }
    /// <summary>
    /// Every new session starts as "active" until a caller assigns another value.
    /// </summary>
    public string Status { get; set; } = "active";
    /// <summary>
    /// Has no initializer, so it stays DateTime.MinValue unless assigned.
    /// </summary>
    public DateTime CreatedAt { get; set; }
}
