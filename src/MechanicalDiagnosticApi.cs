/*
 * Exposes a mechanical diagnostics service over HTTP: one extension registers the service in
 * dependency injection, and another maps every endpoint under one route group.
 * AddMechanicalDiagnostics must run before MapMechanicalDiagnosticApi so that handlers can resolve
 * the service. Each handler forwards to a single service method. The POST handlers turn any
 * exception into a 500 problem response, while the GET handlers let exceptions propagate.
 */
using Microsoft.AspNetCore.Mvc;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

/// <summary>
/// 机械查错异常图诊断 API。
/// </summary>
internal static class MechanicalDiagnosticApi
{
    public static IServiceCollection AddMechanicalDiagnostics(this IServiceCollection services)
    {
        // As a singleton, one service instance serves every concurrent request, so any state it
        // keeps lasts for the application's lifetime.
        services.AddSingleton<MechanicalDiagnosticService>();
        return services;
    }

    public static WebApplication MapMechanicalDiagnosticApi(this WebApplication app)
    {
        // Every route below is relative to this prefix, so /usage is served at
        // /api/mechanical-diagnostics/usage.
        var group = app.MapGroup("/api/mechanical-diagnostics");

        group.MapGet("/usage", (MechanicalDiagnosticService diagnostics) =>
            Results.Ok(diagnostics.GetUsage()));

        // The request is bound from the JSON body, and the service is injected because it was
        // registered above.
        group.MapPost("/evidence", async (MechanicalEvidenceRequest request, MechanicalDiagnosticService diagnostics) =>
        {
            try
            {
                var result = await diagnostics.ExtractEvidenceAsync(request);
                return Results.Ok(result);
            }
            catch (Exception ex)
            {
                // Any exception, including one caused by bad input, yields status 500, and its
                // Message is appended after the fixed prefix so the client sees the underlying
                // error text.
                return Results.Problem(statusCode: 500, detail: "机械查错证据提取失败：" + ex.Message);
            }
        });

        group.MapPost("/bridge", async (MechanicalBridgeRequest request, MechanicalDiagnosticService diagnostics) =>
        {
            try
            {
                var result = await diagnostics.BuildSemanticBridgeAsync(request);
                return Results.Ok(result);
            }
            catch (Exception ex)
            {
                return Results.Problem(statusCode: 500, detail: "机械查错语义桥接失败：" + ex.Message);
            }
        });

        group.MapPost("/diagnose", async (MechanicalAiDiagnosisRequest request, MechanicalDiagnosticService diagnostics) =>
        {
            try
            {
                var result = await diagnostics.RunAiDiagnosisAsync(request);
                return Results.Ok(result);
            }
            catch (Exception ex)
            {
                return Results.Problem(statusCode: 500, detail: "机械查错 AI 诊断失败：" + ex.Message);
            }
        });

        group.MapPost("/diagnose/finalize-existing", async (MechanicalExistingDiagnosisRequest request, MechanicalDiagnosticService diagnostics) =>
        {
            try
            {
                var result = await diagnostics.RunFinalDiagnosisFromExistingAsync(request);
                return Results.Ok(result);
            }
            catch (Exception ex)
            {
                return Results.Problem(statusCode: 500, detail: "复用已有证据进行最终判定失败：" + ex.Message);
            }
        });

        // This handler is synchronous because the service method returns its result directly
        // rather than as a task.
        group.MapPost("/diagnose/load-existing", (MechanicalExistingDiagnosisRequest request, MechanicalDiagnosticService diagnostics) =>
        {
            try
            {
                return Results.Ok(diagnostics.LoadExistingDiagnosisResult(request));
            }
            catch (Exception ex)
            {
                return Results.Problem(statusCode: 500, detail: "读取已有机械查错结果失败：" + ex.Message);
            }
        });

        group.MapPost("/diagnose/retrieve-existing", (MechanicalRetrievalOnlyRequest request, MechanicalDiagnosticService diagnostics) =>
        {
            try
            {
                return Results.Ok(diagnostics.RunRetrievalFromExisting(request));
            }
            catch (Exception ex)
            {
                return Results.Problem(statusCode: 500, detail: "复用已有局部子图进行规则检索失败：" + ex.Message);
            }
        });

        // Unlike /diagnose, the handler does not await a result; it returns whatever
        // StartAiDiagnosis gives back.
        group.MapPost("/diagnose/start", (MechanicalAiDiagnosisRequest request, MechanicalDiagnosticService diagnostics) =>
        {
            try
            {
                return Results.Ok(diagnostics.StartAiDiagnosis(request));
            }
            catch (Exception ex)
            {
                return Results.Problem(statusCode: 500, detail: "机械查错任务启动失败：" + ex.Message);
            }
        });

        group.MapGet("/diagnose/status/{jobId}", (string jobId, MechanicalDiagnosticService diagnostics) =>
        {
            var status = diagnostics.GetAiDiagnosisStatus(jobId);
            // A null status, meaning the service has nothing for this jobId, becomes 404 rather
            // than an empty 200.
            return status == null ? Results.NotFound() : Results.Ok(status);
        });

        // The path parameter does not appear in the route template, so it is bound from the query
        // string.
        group.MapGet("/image", (string path, MechanicalDiagnosticService diagnostics) =>
        {
            var image = diagnostics.ResolveEvidenceImage(path);
            // There is no try/catch here, so a failure in ResolveEvidenceImage reaches the
            // pipeline's default error handling.
            return Results.File(image.FilePath, image.ContentType);
        });

        return app;
    }
}
