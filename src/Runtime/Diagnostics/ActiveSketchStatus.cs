/*
 * Holds one snapshot of an active sketch as a positional record: its name, reference details,
 * selected objects, circles and dimensions.
 */
namespace Agent4.Api.Runtime.Diagnostics;

internal sealed record ActiveSketchStatus(
    bool Active,
    string Name,
    string ReferenceName,
    int ReferenceType,
    string ReferenceComType,
    string ReferenceDebug,
    List<SelectedObjectInfo> SelectedObjects,
    List<SketchCircleInfo> Circles,
    List<SketchDimensionInfo> Dimensions);
