/*
 * Runs a minimal ASP.NET Core web API. It serves standard answers from KnowledgeRepository, builds
 * teaching material from them, controls SolidWorks through SolidWorksConnectionService, and grades
 * modelling steps in teaching and testing sessions held by SessionStore. Every service is
 * registered as a singleton, so all requests share one session store and one SolidWorks connection
 * service. Most endpoints first look up the standard or session and return 404 with a message
 * before touching SolidWorks. Exceptions from SolidWorks or part extraction are turned into 500
 * problem responses. Teaching audits extract every feature step from a part but grade only the
 * single step chosen for the session.
 */
using System.Text.Json;
using Agent4.Api;
using Agent4.Api.Teaching;

var builder = WebApplication.CreateBuilder(args);

// Both local JSON files are optional and reload on change, and the later file wins for any key set
// in both. The second path lies under backend-csharp/Agent4.Api relative to the content root, so a
// local file is found when the app starts from either folder.
builder.Configuration
    .AddJsonFile("appsettings.Local.json", optional: true, reloadOnChange: true)
    .AddJsonFile(Path.Combine(builder.Environment.ContentRootPath, "backend-csharp", "Agent4.Api", "appsettings.Local.json"), optional: true, reloadOnChange: true);

// A "urls" configuration value takes precedence; without one the API listens only on loopback port
// 7200.
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:7200");
builder.Services.ConfigureHttpJsonOptions(options =>
{
    // Property names are written in snake_case, so CurrentStepIndex becomes current_step_index,
    // and incoming bodies are matched through the same policy.
    options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
    options.SerializerOptions.DictionaryKeyPolicy = JsonNamingPolicy.SnakeCaseLower;
    // Null properties are left out of responses rather than written as null.
    options.SerializerOptions.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull;
});
builder.Services.AddCors(options =>
{
    options.AddDefaultPolicy(policy =>
    {
        // AllowCredentials cannot be combined with a wildcard origin, so each local dev origin on
        // ports 5173 to 5175 is listed under both localhost and 127.0.0.1.
        policy
            .WithOrigins(
                "http://localhost:5173",
                "http://127.0.0.1:5173",
                "http://localhost:5174",
                "http://127.0.0.1:5174",
                "http://localhost:5175",
                "http://127.0.0.1:5175")
            .AllowAnyHeader()
            .AllowAnyMethod()
            .AllowCredentials();
    });
});

// As singletons, these live for the whole process, so any state they hold, such as sessions in
// SessionStore, is shared by concurrent requests.
builder.Services.AddSingleton<AppPaths>();
builder.Services.AddSingleton<KnowledgeRepository>();
builder.Services.AddSingleton<SessionStore>();
builder.Services.AddSingleton<LessonBuilder>();
builder.Services.AddSingleton<TeachingLanguageDesigner>();
builder.Services.AddSingleton<TeachingIntroductionBuilder>();
builder.Services.AddSingleton<FeatureGrader>();
builder.Services.AddSingleton<SolidWorksExtractor>();
builder.Services.AddSingleton<SolidWorksConnectionService>();
// These extension calls register feature modules whose endpoints are mapped by the matching Map
// calls after Build.
builder.Services.AddMechanicalDiagnostics();
builder.Services.AddDwgDraft();
builder.Services.AddDrawingAssemblyDiagnostics();

var app = builder.Build();

// UseCors runs before the endpoints are mapped, so the default policy applies to every route
// below.
app.UseCors();
app.MapMechanicalDiagnosticApi();
app.MapDwgDraftApi();
app.MapDrawingAssemblyDiagnosticApi();

// The standard count comes from ListStandards with an empty query and kind, the same call the
// standards list makes when no filters are given.
app.MapGet("/health", (KnowledgeRepository knowledge, AppPaths paths) => new
{
    ok = true,
    service = "Agent4 C# SolidWorks Learning API",
    standard_count = knowledge.ListStandards("", "").Count,
    backend = "csharp",
    paths = paths.ReadProjectPaths(),
});

// Reload runs before the recount, so the count returned reflects the freshly loaded knowledge.
app.MapPost("/api/knowledge/reload", (KnowledgeRepository knowledge) =>
{
    knowledge.Reload();
    return Results.Ok(new { ok = true, count = knowledge.ListStandards("", "").Count });
});

app.MapGet("/api/standards", (KnowledgeRepository knowledge, string? query, string? kind) =>
{
    // Missing query or kind parameters are passed as empty strings, never null.
    var items = knowledge.ListStandards(query ?? "", kind ?? "");
    return Results.Ok(new { items });
});

app.MapGet("/api/standards/{standardId}", (KnowledgeRepository knowledge, string standardId) =>
{
    return knowledge.TryGet(standardId, out var standard)
        ? Results.Ok(standard)
        : Results.NotFound(new { message = $"standard answer not found: {standardId}" });
});

app.MapGet("/api/teaching/design/{standardId}", (KnowledgeRepository knowledge, TeachingLanguageDesigner designer, string standardId) =>
{
    return knowledge.TryGet(standardId, out var standard)
        ? Results.Ok(designer.Design(standard))
        : Results.NotFound(new { message = $"standard answer not found: {standardId}" });
});

app.MapGet("/api/teaching/introduction/{standardId}", (KnowledgeRepository knowledge, TeachingIntroductionBuilder introductionBuilder, string standardId) =>
{
    return knowledge.TryGet(standardId, out var standard)
        ? Results.Ok(introductionBuilder.Build(standard))
        : Results.NotFound(new { message = $"standard answer not found: {standardId}" });
});

// The part path comes from the introduction built for the standard. It is checked on disk before
// SolidWorks is asked to open it, so a blank or missing path gives 404, not a SolidWorks error.
app.MapPost("/api/teaching/introduction/{standardId}/open-standard-part", (
    KnowledgeRepository knowledge,
    TeachingIntroductionBuilder introductionBuilder,
    SolidWorksConnectionService solidWorks,
    string standardId) =>
{
    if (!knowledge.TryGet(standardId, out var standard))
    {
        return Results.NotFound(new { message = $"standard answer not found: {standardId}" });
    }

    var intro = introductionBuilder.Build(standard);
    if (string.IsNullOrWhiteSpace(intro.StandardPartPath) || !File.Exists(intro.StandardPartPath))
    {
        return Results.NotFound(new { message = $"standard part file not found: {intro.StandardPartPath}" });
    }

    try
    {
        var result = solidWorks.OpenDocument(intro.StandardPartPath);
        // A 200 is returned even when the open reports Ok false; callers must read ok and message.
        return Results.Ok(new { ok = result.Ok, message = result.Message, path = intro.StandardPartPath });
    }
    catch (Exception ex)
    {
        return Results.Problem("打开标准零件失败：" + ex.Message, statusCode: 500);
    }
});

app.MapPost("/api/teaching/introduction/{standardId}/highlight/{targetId}", (
    KnowledgeRepository knowledge,
    TeachingIntroductionBuilder introductionBuilder,
    SolidWorksConnectionService solidWorks,
    string standardId,
    string targetId) =>
{
    if (!knowledge.TryGet(standardId, out var standard))
    {
        return Results.NotFound(new { message = $"standard answer not found: {standardId}" });
    }

    var intro = introductionBuilder.Build(standard);
    if (string.IsNullOrWhiteSpace(intro.StandardPartPath) || !File.Exists(intro.StandardPartPath))
    {
        return Results.NotFound(new { message = $"standard part file not found: {intro.StandardPartPath}" });
    }

    // Target ids match case-insensitively and the first match wins, so "Hole1" finds a target with
    // id "hole1".
    var target = intro.HighlightTargets.FirstOrDefault(item => string.Equals(item.Id, targetId, StringComparison.OrdinalIgnoreCase));
    if (target is null)
    {
        return Results.NotFound(new { message = $"highlight target not found: {targetId}" });
    }

    try
    {
        var result = solidWorks.HighlightTarget(intro.StandardPartPath, target);
        return Results.Ok(result);
    }
    catch (Exception ex)
    {
        return Results.Problem("标准零件高亮失败：" + ex.Message, statusCode: 500);
    }
});

app.MapPost("/api/teaching/sessions", (
    StartSessionRequest request,
    KnowledgeRepository knowledge,
    SessionStore sessions,
    LessonBuilder lessonBuilder,
    SolidWorksConnectionService solidWorks) =>
{
    if (!knowledge.TryGet(request.StandardId, out var standard))
    {
        return Results.NotFound(new { message = $"standard answer not found: {request.StandardId}" });
    }

    try
    {
        // Connecting comes before Start, so no session is created when SolidWorks cannot be
        // started or reached; both calls sit inside the try, so either failure becomes a 500.
        solidWorks.EnsureConnected();
        var session = sessions.Start("teaching", standard, lessonBuilder);
        return Results.Ok(session);
    }
    catch (Exception ex)
    {
        return Results.Problem("SolidWorks 启动或连接失败：" + ex.Message, statusCode: 500);
    }
});

// Identical to the teaching start except that the session is started in "testing" mode.
app.MapPost("/api/testing/sessions", (
    StartSessionRequest request,
    KnowledgeRepository knowledge,
    SessionStore sessions,
    LessonBuilder lessonBuilder,
    SolidWorksConnectionService solidWorks) =>
{
    if (!knowledge.TryGet(request.StandardId, out var standard))
    {
        return Results.NotFound(new { message = $"standard answer not found: {request.StandardId}" });
    }

    try
    {
        solidWorks.EnsureConnected();
        var session = sessions.Start("testing", standard, lessonBuilder);
        return Results.Ok(session);
    }
    catch (Exception ex)
    {
        return Results.Problem("SolidWorks 启动或连接失败：" + ex.Message, statusCode: 500);
    }
});

app.MapPost("/api/solidworks/connect", (SolidWorksConnectionService solidWorks) =>
{
    try
    {
        return Results.Ok(solidWorks.EnsureConnected());
    }
    catch (Exception ex)
    {
        return Results.Problem("SolidWorks 启动或连接失败：" + ex.Message, statusCode: 500);
    }
});

app.MapGet("/api/solidworks/active-state", (SolidWorksConnectionService solidWorks) =>
{
    // There is no try here, so an exception from the status call is left to the framework's
    // default error handling.
    return Results.Ok(solidWorks.GetActiveDocumentStatus());
});

app.MapGet("/api/sessions/{sessionId}", (SessionStore sessions, string sessionId) =>
{
    return sessions.TryGet(sessionId, out var session)
        ? Results.Ok(session)
        : Results.NotFound(new { message = $"session not found: {sessionId}" });
});

app.MapPost("/api/teaching/sessions/{sessionId}/observations", (
    string sessionId,
    ObservationRequest request,
    SessionStore sessions,
    FeatureGrader grader) =>
{
    if (!sessions.TryGet(sessionId, out var session))
    {
        return Results.NotFound(new { message = $"session not found: {sessionId}" });
    }

    // The request steps are wrapped under a "steps" property and serialized to a JsonElement, so
    // they pass through the same SkillFlow.NormalizeSteps path as any other raw step JSON.
    var steps = SkillFlow.NormalizeSteps(JsonSerializer.SerializeToElement(new { steps = request.Steps }));
    var result = sessions.SubmitTeachingObservation(session, steps, grader);
    return Results.Ok(result);
});

app.MapPost("/api/teaching/sessions/{sessionId}/audit-active-part", async (
    string sessionId,
    SessionStore sessions,
    SolidWorksExtractor extractor,
    FeatureGrader grader) =>
{
    if (!sessions.TryGet(sessionId, out var session))
    {
        return Results.NotFound(new { message = $"session not found: {sessionId}" });
    }

    try
    {
        var allActualSteps = await extractor.AuditActivePartAsync();
        var currentIndex = session.CurrentStepIndex;
        // Only the step at the session's current index is graded. With index 1 and three extracted
        // steps, the second step alone is compared; with index 2 and two steps, an empty list is
        // submitted.
        var currentOnly = currentIndex >= allActualSteps.Count
            ? new List<SkillStep>()
            : new List<SkillStep> { allActualSteps[currentIndex] };
        var result = sessions.SubmitTeachingObservation(session, currentOnly, grader);
        return Results.Ok(new { all_actual_steps = allActualSteps, compared_actual_steps = currentOnly, result });
    }
    catch (Exception ex)
    {
        return Results.Problem(ex.Message, statusCode: 500);
    }
});

app.MapPost("/api/teaching/sessions/{sessionId}/poll-active-part", async (
    string sessionId,
    SessionStore sessions,
    SolidWorksExtractor extractor,
    FeatureGrader grader,
    SolidWorksConnectionService solidWorks) =>
{
    if (!sessions.TryGet(sessionId, out var session))
    {
        return Results.NotFound(new { message = $"session not found: {sessionId}" });
    }

    try
    {
        var documentStatus = solidWorks.GetActiveDocumentStatus();
        // The active-document check runs before any extraction. A non-null guard ends the request
        // early, and all_steps is reported as 0 because nothing was extracted.
        var guard = sessions.CheckActiveDocumentForCurrentStep(session, documentStatus);
        if (guard is not null)
        {
            if (guard.Ok)
            {
                // A passing guard is accepted from live SolidWorks state without a feature audit.
                sessions.AcceptCurrentStepFromLiveState(session, guard);
            }
            return Results.Ok(new
            {
                all_steps = 0,
                compared_steps = new List<SkillStep>(),
                result = guard,
                status = session.Status,
                current_step_index = session.CurrentStepIndex,
                document_status = documentStatus,
            });
        }

        var allActualSteps = await extractor.AuditActivePartAsync();
        var currentIndex = session.CurrentStepIndex;
        var currentOnly = currentIndex >= allActualSteps.Count
            ? new List<SkillStep>()
            : new List<SkillStep> { allActualSteps[currentIndex] };
        // This calls PollTeachingObservation rather than SubmitTeachingObservation. Status and
        // current index are read after grading, so the response shows any change the poll made to
        // the session.
        var result = sessions.PollTeachingObservation(session, currentOnly, grader);
        return Results.Ok(new
        {
            all_steps = allActualSteps.Count,
            compared_steps = currentOnly,
            result,
            status = session.Status,
            current_step_index = session.CurrentStepIndex,
            document_status = documentStatus,
        });
    }
    catch (Exception ex)
    {
        return Results.Problem(ex.Message, statusCode: 500);
    }
});

app.MapPost("/api/teaching/sessions/{sessionId}/audit-part", async (
    string sessionId,
    AuditPartRequest request,
    SessionStore sessions,
    SolidWorksExtractor extractor,
    FeatureGrader grader) =>
{
    if (!sessions.TryGet(sessionId, out var session))
    {
        return Results.NotFound(new { message = $"session not found: {sessionId}" });
    }

    try
    {
        var allActualSteps = await extractor.AuditPartAsync(request.PartPath);
        // Unlike the active-part audit, this grades the last extracted step, not the one at the
        // current index. With four steps, index 3 is compared. The count check keeps ^1 from being
        // applied to an empty list.
        var currentOnly = allActualSteps.Count <= 0
            ? new List<SkillStep>()
            : new List<SkillStep> { allActualSteps[^1] };
        var result = sessions.SubmitTeachingObservation(session, currentOnly, grader);
        return Results.Ok(new { all_actual_steps = allActualSteps, result });
    }
    catch (Exception ex)
    {
        return Results.Problem(ex.Message, statusCode: 500);
    }
});

app.MapPost("/api/testing/sessions/{sessionId}/submit", async (
    string sessionId,
    SubmitTestRequest request,
    SessionStore sessions,
    SolidWorksExtractor extractor,
    FeatureGrader grader) =>
{
    if (!sessions.TryGet(sessionId, out var session))
    {
        return Results.NotFound(new { message = $"session not found: {sessionId}" });
    }

    try
    {
        // A blank PartPath means the supplied Steps are graded. Otherwise the steps come from the
        // part file, and any Steps in the request are ignored.
        var actualSteps = string.IsNullOrWhiteSpace(request.PartPath)
            ? SkillFlow.NormalizeSteps(JsonSerializer.SerializeToElement(new { steps = request.Steps }))
            : await extractor.AuditPartAsync(request.PartPath);

        var report = sessions.SubmitTest(session, actualSteps, grader);
        return Results.Ok(report);
    }
    catch (Exception ex)
    {
        return Results.Problem(ex.Message, statusCode: 500);
    }
});

// Run blocks until the host shuts down, so nothing after it runs while the API is serving.
app.Run();
