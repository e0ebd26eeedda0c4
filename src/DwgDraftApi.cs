/*
 * Registers one shared DwgDraftService and exposes it over HTTP under /api/dwg-draft: two GET
 * routes return installation and bridge status, two POST routes run an extraction from the request
 * body, and two GET routes read the latest extraction, whole or by category. The extraction and
 * latest-read routes turn any exception into a problem response carrying its message, while the
 * status routes do not. AddDwgDraft must run before MapDwgDraftApi so handlers can receive the
 * service.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

static class DwgDraftApi
{
    public static IServiceCollection AddDwgDraft(this IServiceCollection services)
    {
        // As a singleton, one instance serves every request, so any state it holds persists across
        // requests.
        services.AddSingleton<DwgDraftService>();
        return services;
    }

    public static WebApplication MapDwgDraftApi(this WebApplication app)
    {
        var group = app.MapGroup("/api/dwg-draft");
        group.MapGet("/installation", (DwgDraftService dwg) => Results.Ok(dwg.DiscoverInstallation()));
        group.MapGet("/bridge", (DwgDraftService dwg) => Results.Ok(dwg.ReadBridgeStatus()));
        group.MapPost("/extract", (DwgDraftExtractRequest request, DwgDraftService dwg) =>
        {
            try
            {
                return Results.Ok(dwg.Extract(request));
            }
            catch (Exception ex)
            {
                return Results.Problem("AutoCAD DWG 提取失败：" + ex.Message);
            }
        });
        // Same call as /extract; only the error message prefix differs.
        group.MapPost("/open", (DwgDraftExtractRequest request, DwgDraftService dwg) =>
        {
            try
            {
                return Results.Ok(dwg.Extract(request));
            }
            catch (Exception ex)
            {
                return Results.Problem("AutoCAD DWG 打开/提取失败：" + ex.Message);
            }
        });
        group.MapGet("/latest-extraction", (DwgDraftService dwg) =>
        {
            try
            {
                return Results.Ok(dwg.ReadLatestExtraction());
            }
            catch (Exception ex)
            {
                return Results.Problem("读取 DWG 提取结果失败：" + ex.Message);
            }
        });
        group.MapGet("/latest-extraction/category/{category}", (string category, DwgDraftService dwg) =>
        {
            try
            {
                var result = dwg.ReadCategoryExtraction(category);
                // A result with Found false yields 404, still sending the result as the body.
                return result.Found ? Results.Ok(result) : Results.NotFound(result);
            }
            catch (Exception ex)
            {
                return Results.Problem("读取 DWG 分类提取结果失败：" + ex.Message);
            }
        });
        return app;
    }
}
