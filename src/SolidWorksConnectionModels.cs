/*
 * Immutable records that carry the outcome of connecting to SolidWorks and plain-data descriptions
 * of selected objects, sketch references, circles and dimensions.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;

/// <summary>
/// Revision is nullable, so callers must handle its absence even when Ok is true.
/// </summary>
internal sealed record SolidWorksConnectionResult(
    bool Ok,
    bool Started,
    string? Revision,
    string Message);

internal sealed record SelectedObjectInfo(
    int Index,
    int SelectionType,
    string? Name,
    string? ComType,
    string? SolidWorksTypeName,
    bool IsDatumPlane);

internal sealed record SketchReferenceInfo(
    string? Name,
    string? ComType,
    string? Debug);

/// <summary>
/// Each center coordinate can be null on its own, while DiameterMm is always set.
/// </summary>
internal sealed record SketchCircleInfo(
    double DiameterMm,
    double? CenterXLocalMm,
    double? CenterYLocalMm,
    double? CenterZLocalMm,
    bool IsFullCircle,
    string? ComType);

internal sealed record SketchDimensionInfo(
    string? Name,
    double ValueMm);
