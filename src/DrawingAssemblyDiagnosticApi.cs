/// <summary>
/// Registers one shared DrawingAssemblyDiagnosticService and exposes it over HTTP under two route
/// groups, one for assembly drawings and one for part drawings. Each endpoint gets the service from
/// dependency injection and forwards its input to one service method. Analysis and context
/// endpoints turn any exception into a problem response whose detail is a fixed prefix plus the
/// exception message. The image endpoints return the resolved file directly.
/// AddDrawingAssemblyDiagnostics must register the service before the mapped handlers can resolve
/// it.
/// </summary>
internal static class DrawingAssemblyDiagnosticApi
{
    public static IServiceCollection AddDrawingAssemblyDiagnostics(
        this IServiceCollection services)
    {
        // As a singleton, every request in both route groups shares one service instance and any
        // state it keeps.
        services.AddSingleton<DrawingAssemblyDiagnosticService>();
        return services;
    }

    public static WebApplication MapDrawingAssemblyDiagnosticApi(
        this WebApplication app)
    {
        var group = app.MapGroup("/api/drawing-assembly-diagnostics");
        var partGroup = app.MapGroup("/api/drawing-part-diagnostics");
        // The JSON body binds to the request type. Success returns 200 with the analysis result,
        // and a failure returns a problem whose detail starts with the prefix given here.
        group.MapPost(
            "/analyze",
            async (DrawingAssemblyAnalysisRequest request, DrawingAssemblyDiagnosticService service) =>
                await RunAnalysisAsync(service, () => service.AnalyzeAsync(request), "二维装配图后续分析失败："));

        group.MapPost(
            "/run-full",
            async (DrawingAssemblyFullRunRequest request, DrawingAssemblyDiagnosticService service) =>
                await RunAnalysisAsync(service, () => service.RunFullAsync(request), "Drawing assembly full diagnostic failed: "));

        // These context builders run synchronously and wrap errors inline, in the same way
        // RunAnalysis does.
        group.MapPost("/build-tolerance-context", (DrawingToleranceContextRequest request, DrawingAssemblyDiagnosticService service) =>
        {
            try
            {
                return Results.Ok(service.BuildToleranceContext(request));
            }
            catch (Exception ex)
            {
                return Results.Problem("构建公差判定上下文失败：" + ex.Message);
            }
        });

        group.MapPost("/build-interface-drawing-context", (DrawingToleranceContextRequest request, DrawingAssemblyDiagnosticService service) =>
        {
            try
            {
                return Results.Ok(service.BuildInterfaceDrawingContext(request));
            }
            catch (Exception ex)
            {
                return Results.Problem("构建三维接口与二维标注上下文失败：" + ex.Message);
            }
        });

        // Reading the latest result goes through the synchronous helper, which accepts any object
        // result.
        group.MapGet(
            "/latest",
            (DrawingAssemblyDiagnosticService service) =>
                RunAnalysis(service, () => service.ReadLatest(), "读取二维装配图分析结果失败："));

        // The path comes from the query string, and the service maps it to a file path and content
        // type. No catch wraps this endpoint, so errors from resolution are not shaped into
        // problem responses here.
        group.MapGet("/image", (string path, DrawingAssemblyDiagnosticService service) =>
        {
            var image = service.ResolveEvidenceImage(path);
            return Results.File(image.FilePath, image.ContentType);
        });

        // Part-drawing runs use the same service and image resolver; only the route prefix and
        // request type differ.
        partGroup.MapPost(
            "/run-full",
            async (DrawingPartFormatRunRequest request, DrawingAssemblyDiagnosticService service) =>
                await RunAnalysisAsync(service, () => service.RunPartFormatAsync(request), "Drawing part format diagnostic failed: "));

        partGroup.MapGet(
            "/latest",
            (DrawingAssemblyDiagnosticService service) =>
                RunAnalysis(service, () => service.ReadPartLatest(), "Read drawing part diagnostic result failed: "));

        partGroup.MapGet("/image", (string path, DrawingAssemblyDiagnosticService service) =>
        {
            var image = service.ResolveEvidenceImage(path);
            return Results.File(image.FilePath, image.ContentType);
        });

        return app;
    }

    /// <summary>
    /// The operation is awaited inside the try, so both synchronous throws and faulted tasks become
    /// a problem response, which is HTTP 500 by default.
    /// </summary>
    private static async Task<IResult> RunAnalysisAsync(
        DrawingAssemblyDiagnosticService service,
        Func<Task<DrawingAssemblyAnalysisResult>> operation,
        string failureMessage)
    {
        try
        {
            return Results.Ok(await operation());
        }
        catch (Exception ex)
        {
            return Results.Problem(failureMessage + ex.Message);
        }
    }

    /// <summary>
    /// This is the synchronous counterpart of RunAnalysisAsync; a null result is still returned
    /// with Ok.
    /// </summary>
    private static IResult RunAnalysis(
        DrawingAssemblyDiagnosticService service,
        Func<object?> operation,
        string failureMessage)
    {
        try
        {
            return Results.Ok(operation());
        }
        catch (Exception ex)
        {
            return Results.Problem(failureMessage + ex.Message);
        }
    }
}
