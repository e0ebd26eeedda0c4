using Microsoft.AspNetCore.Mvc;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

internal sealed class DwgDraftExtractRequest
{
    public string DrawingPath { get; set; } = "";
    public string DrawingPathBase64 { get; set; } = "";
    public string ProgId { get; set; } = "";
    public bool Visible { get; set; } = true;
    public bool CloseAfterExtract { get; set; }
    public string OutputDir { get; set; } = "";
    public int MaxEntities { get; set; } = 100000;
    public string MainViewSeedMode { get; set; } = "";
    public string ReuseExtractionDir { get; set; } = "";
    public bool UseBridge { get; set; } = true;
    public int BridgeTimeoutSeconds { get; set; } = 600;
}

internal sealed class DwgBridgeJob
{
    public string JobId { get; set; } = "";
    public string DrawingPath { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public string ProgId { get; set; } = "";
    public bool Visible { get; set; } = true;
    public bool CloseAfterExtract { get; set; }
    public int MaxEntities { get; set; } = 100000;
    public string MainViewSeedMode { get; set; } = "";
    public string ReuseExtractionDir { get; set; } = "";
}

internal sealed class DwgBridgeJobResult
{
    public bool Ok { get; set; }
    public string JobId { get; set; } = "";
    public int ExitCode { get; set; }
    public string Stdout { get; set; } = "";
    public string Stderr { get; set; } = "";
    public string OutputDir { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    public string Error { get; set; } = "";
}

internal sealed class DwgDraftBridgeStatus
{
    public bool Ok { get; set; }
    public bool Alive { get; set; }
    public string BridgeDir { get; set; } = "";
    public string HeartbeatPath { get; set; } = "";
    public DateTime? LastWriteTimeUtc { get; set; }
    public JsonElement? Heartbeat { get; set; }
    public string Message { get; set; } = "";
}

internal sealed class DwgDraftProgIdInfo
{
    public string ProgId { get; set; } = "";
    public string Description { get; set; } = "";
    public string Clsid { get; set; } = "";
    public string LocalServer32 { get; set; } = "";
}

internal sealed class DwgDraftExtractionResult
{
    public bool Ok { get; set; }
    public bool Started { get; set; }
    public string Source { get; set; } = "";
    public string ProgId { get; set; } = "";
    public string DrawingPath { get; set; } = "";
    public string ExportDir { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    public int EntityCount { get; set; }
    public Dictionary<string, int> TypeCounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<DwgDraftCategoryFile> CategoryFiles { get; set; } = new();
    public string Message { get; set; } = "";
}

internal sealed class DwgDraftManifest
{
    public bool Ok { get; set; }
    public string Schema { get; set; } = "";
    public string Source { get; set; } = "";
    public string ProgId { get; set; } = "";
    public string DrawingPath { get; set; } = "";
    public DateTime ExportedAtUtc { get; set; }
    public bool StartedAutoCad { get; set; }
    public int ModelSpaceCount { get; set; }
    public int PaperSpaceCount { get; set; }
    public int EntityCount { get; set; }
    public Dictionary<string, int> TypeCounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<DwgDraftCategoryFile> CategoryFiles { get; set; } = new();
}

internal sealed class DwgDraftLatestExtractionResult
{
    public bool Ok { get; set; }
    public bool Found { get; set; }
    public string ExportDir { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    public DateTime? LastWriteTimeUtc { get; set; }
    public List<DwgDraftCategoryFile> CategoryFiles { get; set; } = new();
    public JsonElement? Manifest { get; set; }
    public string Message { get; set; } = "";
}

internal sealed class DwgDraftCategoryExtractionResult
{
    public bool Ok { get; set; }
    public bool Found { get; set; }
    public string Category { get; set; } = "";
    public string ExportDir { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    public string CategoryPath { get; set; } = "";
    public DateTime? LastWriteTimeUtc { get; set; }
    public int ItemCount { get; set; }
    public List<string> AvailableCategories { get; set; } = new();
    public JsonElement? Data { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>
/// 机械查错异常图诊断 API。
/// </summary>
internal static class MechanicalDiagnosticApi
{
    public static IServiceCollection AddMechanicalDiagnostics(this IServiceCollection services)
    {
        services.AddSingleton<MechanicalDiagnosticService>();
        return services;
    }

    public static WebApplication MapMechanicalDiagnosticApi(this WebApplication app)
    {
        var group = app.MapGroup("/api/mechanical-diagnostics");

        group.MapGet("/usage", (MechanicalDiagnosticService diagnostics) =>
            Results.Ok(diagnostics.GetUsage()));

        group.MapPost("/evidence", async (MechanicalEvidenceRequest request, MechanicalDiagnosticService diagnostics) =>
        {
            try
            {
                var result = await diagnostics.ExtractEvidenceAsync(request);
                return Results.Ok(result);
            }
            catch (Exception ex)
            {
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
            return status == null ? Results.NotFound() : Results.Ok(status);
        });

        group.MapGet("/image", (string path, MechanicalDiagnosticService diagnostics) =>
        {
            var image = diagnostics.ResolveEvidenceImage(path);
            return Results.File(image.FilePath, image.ContentType);
        });

        return app;
    }
}
